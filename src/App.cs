using System.Windows;
using ZalveLix.ViewModels.CloudPhone;
using ZalveLix.Views.CloudPhone;

namespace ZalveLix
{
    public class App : Application
    {
        [STAThread]
        public static void Main() => new App().Run();

        /// <summary>
        /// The first window shown becomes MainWindow, which owns the dialogs of VDialogPageView.
        /// </summary>
        protected override async void OnStartup(StartupEventArgs e)
        {
            var vm = new MultiWinMonitorViewModel();
            new Window { Title = "ZalveLix", Width = 1200, Height = 800, Content = new MultiWinMonitorView { DataContext = vm } }.Show();
            await vm.Load();
        }
    }
}
