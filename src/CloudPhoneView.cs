/*
 * Code-behind for the cloud phone views. Each control loads its XAML and, when it has a view
 * model, links the two by setting the view model's View and the control's DataContext.
 * Dialog-style views get their view model through the constructor. The monitor views read theirs
 * from DataContext when Loaded fires. The grid monitor view forwards mouse input to its view model
 * to drive a drag selection box. The parameter view turns clicks into dialog navigation or a brand
 * choice followed by Ok, and the sync tips view closes its dialog and can write a row to SQLite.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ZalveLix.Foundation;
using ZalveLix.Foundation.Controls;
using ZalveLix.Foundation.Extensions;
using ZalveLix.ViewModels.CloudPhone;
using ZalveLix.ViewModels.Common;

namespace ZalveLix.Views.CloudPhone
{
    public partial class FilePushView : UserControl
    {
        /// <summary>
        /// View and DataContext are set before InitializeComponent, so bindings created while the
        /// XAML loads resolve against vm from the start.
        /// </summary>
        public FilePushView(FilePushViewModel vm)
        {
            vm.View = this;
            this.DataContext = vm;

            this.InitializeComponent();
        }
    }
}

namespace ZalveLix.Views.CloudPhone
{
    public partial class FileView : UserControl
    {
        public FileView()
        {
            this.InitializeComponent();
        }
    }
}

namespace ZalveLix.Views.CloudPhone
{
    public partial class MultipleSearchView : UserControl
    {
        public MultipleSearchView()
        {
            this.InitializeComponent();
        }
    }
}

namespace ZalveLix.Views.CloudPhone
{
    public partial class TransferConfirmView : UserControl
    {
        /// <summary>
        /// Same order as FilePushView: the view model is wired up before the XAML is loaded.
        /// </summary>
        public TransferConfirmView(TransferConfirmViewModel vm)
        {
            vm.View = this;
            this.DataContext = vm;

            this.InitializeComponent();
        }
    }
}

namespace ZalveLix.Views.CloudPhone
{
    public partial class FileUploadView:UserControl
    {
        /// <summary>
        /// Same order again: View and DataContext first, then InitializeComponent.
        /// </summary>
        public FileUploadView(FileUploadViewModel vm)
        {
            vm.View = this;
            this.DataContext = vm;

            this.InitializeComponent();
        }
    }
}

namespace ZalveLix.Views.CloudPhone
{
    public partial class FileRulesDescView : UserControl
    {
        public FileRulesDescView()
        {
            this.InitializeComponent();
        }
    }
}

namespace ZalveLix.Views.CloudPhone
{
    public partial class MachineMonitorItemView : UserControl
    {
        /// <summary>
        /// Null until Loaded and again after Unloaded; the handlers below test for null, so size
        /// and mouse events outside that span are ignored.
        /// </summary>
        public MachineMonitorItemViewModel ViewModel { get; set; }

        public MachineMonitorItemView()
        {
            this.InitializeComponent();

            // Subscribed once in the constructor, while Loaded and Unloaded can fire more than
            // once; each Loaded re-reads the view model from DataContext.
            this.Loaded += MachineMonitorItemView_Loaded;
            this.Unloaded += MachineMonitorItemView_Unloaded;
            this.SizeChanged += MachineMonitorItemView_SizeChanged;
            this.MouseDown += MachineMonitorItemView_MouseDown;
        }

        private void MachineMonitorItemView_Loaded(object sender, RoutedEventArgs e)
        {
            ViewModel = this.DataContext as MachineMonitorItemViewModel;
            ViewModel.View = this;
            // Layout can raise SizeChanged before Loaded, when ViewModel was still null and the
            // event was dropped, so the size is pushed here once before the view model's load
            // step.
            ViewModel.SizeChanged();
            ViewModel.Loaded();
        }

        private void MachineMonitorItemView_Unloaded(object sender, RoutedEventArgs e)
        {
            // Notifies the view model, then clears the reference so later size and mouse events
            // are dropped until the next Loaded.
            ViewModel?.Unloaded();
            ViewModel = null;
        }

        private void MachineMonitorItemView_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (ViewModel == null)
            {
                return;
            }

            ViewModel.SizeChanged();
        }

        private void MachineMonitorItemView_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (ViewModel == null)
            {
                return;
            }

            // Every mouse button press on the item is forwarded with its args, and the view model
            // decides what to do with it.
            ViewModel.ClickOpenStreamWindow(e);
        }
    }
}

namespace ZalveLix.Views.CloudPhone
{
    public partial class MultiSelectCountView : UserControl
    {
        public MultiSelectCountView()
        {
            this.InitializeComponent();
        }
    }
}

namespace ZalveLix.Views.CloudPhone
{
    public partial class MultiWinMonitorView : UserControl
    {
        public MultiWinMonitorViewModel ViewModel { get; set; }

        /// <summary>
        /// Delegates are kept as fields so RemoveHandler in Unloaded gets the same instances that
        /// AddHandler registered.
        /// </summary>
        MouseButtonEventHandler leftDownHandler;
        MouseButtonEventHandler leftUpHandler;
        MouseEventHandler moveHandler;
        MouseEventHandler leaveHandler;

        /// <summary>
        /// Found in the visual tree on Loaded and null before that, so ScrollToTop does nothing
        /// until the view has loaded.
        /// </summary>
        private ScrollViewer _ScrollViewer = null;
        private VVirtualizingWrapPanel _VirtualizingPanel = null;

        public void ScrollToTop()
        {
            _VirtualizingPanel?.Reset();
            _ScrollViewer?.ScrollToTop();
        }

        public MultiWinMonitorView()
        {
            this.InitializeComponent();

            this.Loaded += MultiWinMonitorView_Loaded;
            this.Unloaded += MultiWinMonitorView_Unloaded;
            this.SizeChanged += MultiWinMonitorView_SizeChanged;

            leftDownHandler = new(MainGrid_MouseLeftButtonDown);
            leftUpHandler = new(MainGrid_MouseLeftButtonUp);
            moveHandler = new(MainGrid_MouseMove);
            leaveHandler = new(MainGrid_MouseLeave);
        }

        private void MainGrid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A drag selection starts only when the press lands on empty space, meaning
            // OriginalSource is the ScrollViewer named SVPhoneMonitorItem or MainGrid itself.
            // Presses on child elements such as item cards fall through and do nothing here.
            var originalSource = e.OriginalSource as ScrollViewer;
            if (originalSource != null && originalSource.Name == "SVPhoneMonitorItem")
            {
                ViewModel?.SelectionBoxMouseDown(e, SelectionCanvas);
                return;
            }
            var grid = e.OriginalSource as Grid;
            if(grid != null && grid.Name == "MainGrid")
            {
                ViewModel?.SelectionBoxMouseDown(e, SelectionCanvas);
                return;
            }
        }

        /// <summary>
        /// Up, move and leave are forwarded without any check on where they happened, so tracking
        /// whether a selection is in progress is left to the view model.
        /// </summary>
        private void MainGrid_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            ViewModel?.SelectionBoxMouseUp(e, SelectionCanvas);
        }

        private void MainGrid_MouseMove(object sender, MouseEventArgs e)
        {
            // Move gets MainGrid and the scroll viewer instead of the canvas; _ScrollViewer is
            // null if Loaded did not find one.
            ViewModel?.SelectionBoxMouseMove(e, MainGrid, _ScrollViewer);
        }

        private void MainGrid_MouseLeave(object sender, MouseEventArgs e)
        {
            ViewModel?.SelectionBoxMouseLeave(e, SelectionCanvas);
        }

        private void MultiWinMonitorView_SizeChanged(object sender, SizeChangedEventArgs e)
        {
        }

        private void BtnSyncOp_Click(object sender, RoutedEventArgs e)
        {
            ViewModel?.ShowSyncOpTips();
        }

        private void MultiWinMonitorView_Loaded(object sender, RoutedEventArgs e)
        {
            // handledEventsToo is true, so these handlers fire even after a child element has
            // marked the mouse event handled. They are added on every Loaded and removed on every
            // Unloaded, so a reload does not register them twice.
            MainGrid.AddHandler(Grid.MouseLeftButtonDownEvent, leftDownHandler, true);
            MainGrid.AddHandler(Grid.MouseLeftButtonUpEvent, leftUpHandler, true);
            MainGrid.AddHandler(Grid.MouseMoveEvent, moveHandler, true);
            MainGrid.AddHandler(Grid.MouseLeaveEvent, leaveHandler, true);

            _ScrollViewer = VItemsControl.FindVisualChild<ScrollViewer>();
            _VirtualizingPanel = VItemsControl.FindVisualChild<VVirtualizingWrapPanel>();

            // The view model comes from DataContext, not the constructor; if it is not a
            // MultiWinMonitorViewModel the property stays null and every forwarded event is
            // skipped.
            ViewModel = this.DataContext as MultiWinMonitorViewModel;
            if (ViewModel != null)
            {
                ViewModel.View = this;
            }
        }

        private void MultiWinMonitorView_Unloaded(object sender, RoutedEventArgs e)
        {
            MainGrid.RemoveHandler(Grid.MouseLeftButtonDownEvent, leftDownHandler);
            MainGrid.RemoveHandler(Grid.MouseLeftButtonUpEvent, leftUpHandler);
            MainGrid.RemoveHandler(Grid.MouseMoveEvent, moveHandler);
            MainGrid.RemoveHandler(Grid.MouseLeaveEvent, leaveHandler);
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
        }

        private void PhoneList_ScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
        }

        private void SearchPhoneList_ScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
        }

        private void Group_ScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
        }


    }

}

namespace ZalveLix.Views.CloudPhone
{
    public partial class PhoneParameterDetailView : UserControl
    {
        public PhoneParameterDetailViewModel ViewModel { get; set; }

        public PhoneParameterDetailView(PhoneParameterDetailViewModel vm)
        {
            // ViewModel and DataContext point to the same object, set before InitializeComponent
            // so bindings see it at load.
            this.DataContext = ViewModel = vm;
            vm.View = this;
            this.InitializeComponent();
        }
    }
}

namespace ZalveLix.Views.CloudPhone
{
    public partial class PhoneParameterView : UserControl
    {
        public PhoneParameterViewModel ViewModel { get; set; }

        public PhoneParameterView(PhoneParameterViewModel vm)
        {
            this.DataContext = ViewModel = vm;
            vm.View = this;
            this.InitializeComponent();
        }

        /// <summary>
        /// Opens the detail page in a dialog for the same user card as this view model.
        /// </summary>
        private void StackPanel_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // 跳转
            VDialogPageView.Show(new PhoneParameterDetailView(new PhoneParameterDetailViewModel { UserCardId = ViewModel.userCardId }));
        }

        private void Grid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // 品牌
            var grid = sender as Grid;
            // Each brand item's DataContext is the brand string itself; any other DataContext
            // leaves the selection unchanged.
            var brand = grid?.DataContext as string;
            if (brand == null)
            {
                return;
            }

            ViewModel.Brand = brand;
            ViewModel.Parameter.brand = brand;
            // Brand and executeType are filled in before Ok is called, so Ok sees the chosen brand
            // together with execute type 4.
            ViewModel.Parameter.executeType = 4;
            ViewModel.Ok();
        }
    }
}

namespace ZalveLix.Views.CloudPhone
{
    public partial class RenewalView : UserControl
    {
        public RenewalView()
        {
            this.InitializeComponent();
        }
    }
}

namespace ZalveLix.Views.CloudPhone
{
    public partial class SyncOperaTipsView : UserControl
    {
        /// <summary>
        /// Looked up on every access, returning the dialog window that hosts this view.
        /// </summary>
        Window Window => VDialogPageView.Get(this);

        public SyncOperaTipsView()
        {
            this.InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // The dialog closes first; the checkbox is read afterward, which still works because
            // the control object stays alive.
            Window.Close();

            if (ckSelected.IsChecked.Value)
            {
                // REPLACE INTO inserts the row or overwrites one that conflicts on a unique key,
                // so checking the box on later runs keeps a single row if id is such a key.
                VSQLite.ExecuteNonQuery("replace into tips(id,sync_op) values('1','1')");
            }
        }
    }
}
