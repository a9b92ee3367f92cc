// Stand-in for the Blend SDK interactivity/interactions assemblies (not available here; this is not them).
// Maps the two 2010 Blend XAML namespaces onto a small trigger/action set: Interaction.Triggers holds
// triggers for an element; EventTrigger runs its actions when the element raises the named event;
// ChangePropertyAction sets a property of a named element; GoToStateAction switches a visual state.
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://schemas.microsoft.com/expression/2010/interactivity", "Interactivity")]
[assembly: XmlnsDefinition("http://schemas.microsoft.com/expression/2010/interactions", "Interactivity")]

namespace Interactivity
{
    public static class Interaction
    {
        // Registered under another name so that XAML goes through GetTriggers, which creates the
        // collection for the element on first use.
        private static readonly DependencyProperty TriggersProperty =
            DependencyProperty.RegisterAttached("ShadowTriggers", typeof(TriggerCollection), typeof(Interaction));

        public static TriggerCollection GetTriggers(DependencyObject i_Element)
        {
            var triggers = (TriggerCollection)i_Element.GetValue(TriggersProperty);
            if (triggers == null)
            {
                triggers = new TriggerCollection(i_Element);
                i_Element.SetValue(TriggersProperty, triggers);
            }

            return triggers;
        }
    }

    public class TriggerCollection : Collection<TriggerBase>
    {
        private readonly DependencyObject _associatedObject;

        internal TriggerCollection(DependencyObject i_AssociatedObject)
        {
            _associatedObject = i_AssociatedObject;
        }

        /// <summary>
        /// Triggers are attached only on insertion; removing one here leaves it attached, whereas
        /// the Blend SDK's trigger collection detaches a removed trigger.
        /// </summary>
        protected override void InsertItem(int i_Index, TriggerBase i_Item)
        {
            base.InsertItem(i_Index, i_Item);
            i_Item.Attach(_associatedObject);
        }
    }

    [ContentProperty("Actions")]
    public abstract class TriggerBase
    {
        public Collection<TriggerAction> Actions { get; } = new Collection<TriggerAction>();

        protected DependencyObject AssociatedObject { get; private set; }

        internal void Attach(DependencyObject i_AssociatedObject)
        {
            AssociatedObject = i_AssociatedObject;
            OnAttached();
        }

        protected abstract void OnAttached();

        protected void InvokeActions(object i_Parameter)
        {
            foreach (var action in Actions)
                action.Invoke(AssociatedObject, i_Parameter);
        }
    }

    public class EventTrigger : TriggerBase
    {
        public string EventName { get; set; }

        protected override void OnAttached()
        {
            // EventName has no default in this stub, so an unset name fails in GetEvent; the Blend
            // SDK's EventTrigger defaults it to "Loaded".
            var eventInfo = AssociatedObject.GetType().GetEvent(EventName)
                            ?? throw new ArgumentException($"{AssociatedObject.GetType().Name} has no event '{EventName}'.");
            var handler = Delegate.CreateDelegate(eventInfo.EventHandlerType, this,
                typeof(EventTrigger).GetMethod(nameof(OnEvent), BindingFlags.NonPublic | BindingFlags.Instance));
            eventInfo.AddEventHandler(AssociatedObject, handler);
        }

        private void OnEvent(object i_Sender, EventArgs i_E)
        {
            InvokeActions(i_E);
        }
    }

    public abstract class TriggerAction
    {
        internal abstract void Invoke(DependencyObject i_AssociatedObject, object i_Parameter);
    }

    public class ChangePropertyAction : TriggerAction
    {
        public string TargetName { get; set; }

        public string PropertyName { get; set; }

        public object Value { get; set; }

        internal override void Invoke(DependencyObject i_AssociatedObject, object i_Parameter)
        {
            var target = string.IsNullOrEmpty(TargetName) ? i_AssociatedObject : FindByName(i_AssociatedObject, TargetName);
            if (target == null)
                throw new InvalidOperationException($"No element named '{TargetName}' was found.");

            var property = target.GetType().GetProperty(PropertyName)
                           ?? throw new InvalidOperationException($"{target.GetType().Name} has no property '{PropertyName}'.");
            var value = Value is string text && property.PropertyType != typeof(string) && property.PropertyType != typeof(object)
                ? TypeDescriptor.GetConverter(property.PropertyType).ConvertFromInvariantString(text)
                : Value;
            property.SetValue(target, value);
        }

        // The name is looked up in the name scopes from the element outwards.
        private static object FindByName(DependencyObject i_Start, string i_Name)
        {
            for (var element = i_Start; element != null; element = Parent(element))
            {
                if (element is FrameworkElement frameworkElement && frameworkElement.FindName(i_Name) is object found)
                    return found;
            }

            return null;
        }

        internal static DependencyObject Parent(DependencyObject i_Element)
        {
            return (i_Element is Visual ? VisualTreeHelper.GetParent(i_Element) : null)
                   ?? LogicalTreeHelper.GetParent(i_Element);
        }
    }

    public class GoToStateAction : TriggerAction
    {
        public string StateName { get; set; }

        /// <summary>Switches the nearest element (from the trigger's element outwards) whose visual
        /// state groups declare StateName.</summary>
        internal override void Invoke(DependencyObject i_AssociatedObject, object i_Parameter)
        {
            for (var element = i_AssociatedObject; element != null; element = ChangePropertyAction.Parent(element))
            {
                if (element is FrameworkElement frameworkElement && DeclaresState(frameworkElement))
                {
                    VisualStateManager.GoToElementState(frameworkElement, StateName, true);
                    return;
                }
            }
        }

        private bool DeclaresState(FrameworkElement i_Element)
        {
            return VisualStateManager.GetVisualStateGroups(i_Element)?.OfType<VisualStateGroup>()
                .Any(i_Group => i_Group.States.OfType<VisualState>().Any(i_State => i_State.Name == StateName)) == true;
        }
    }
}
