using System;
using System.Threading;
using System.Windows.Forms;

namespace BuzonWelleria
{
    /// <summary>Arranque de la aplicación de bandeja del Buzón Welleria.</summary>
    static class Program
    {
        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            // TrayContext guarda SynchronizationContext.Current en su constructor, antes de crear
            // ningún control: sin este contexto se perderían los globos y el tooltip.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            Application.Run(new TrayContext());
        }
    }
}
