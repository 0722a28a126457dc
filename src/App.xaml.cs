using System.Windows;

namespace PMTracer.TemporalAnalyst
{
    public partial class App : Application
    {
    }
}
