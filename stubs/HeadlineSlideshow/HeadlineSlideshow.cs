// Stand-in for the HeadlineSlideshowControl assembly (not available here; this is not it).
// NewsView.xaml only places and names the control (x:Name, Grid.Row); nothing sets or reads a member
// of its own, so it is a plain control.
using System.Windows.Controls;

namespace HeadlineSlideshowControl
{
    public class HeadlineSlideshow : Control
    {
    }
}
