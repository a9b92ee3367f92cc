using System;

namespace JalneLia.Models.Annotations
{
    /// <summary>
    /// Marks the method that raises PropertyChanged, for code analysis.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class NotifyPropertyChangedInvocatorAttribute : Attribute
    {
    }
}
