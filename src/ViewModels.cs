/*
 * View models for the cloud phone monitor, which talk to the service through the shared
 * CloudPhoneClient.Http. The monitor loads the phone list into item view models. Each item polls
 * its phone's screen into its tile once a second while its view is loaded, and a left click opens
 * a larger window that polls the same way until it closes. The monitor also draws a drag box on a
 * canvas and sets IsSelected on the items whose views it covers, and it reads the sync-op tip
 * opt-out from local SQLite. The parameter view model loads brand names and posts a PhoneParameter
 * for a card.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using ZalveLix.Foundation;
using ZalveLix.ViewModels.Common;
using ZalveLix.Views.CloudPhone;

namespace ZalveLix.ViewModels.Common
{
    public class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged on every call, even when the value is unchanged; the property
        /// name comes from the caller.
        /// </summary>
        protected void Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}

namespace ZalveLix.ViewModels.CloudPhone
{
    /// <summary>
    /// A cloud phone as the service lists it.
    /// </summary>
    public class Phone
    {
        public string UserCardId { get; set; }
        public string Name { get; set; }
        public string Brand { get; set; }
    }

    public class FilePushViewModel : ViewModelBase
    {
        public FilePushView View { get; set; }
    }

    public class TransferConfirmViewModel : ViewModelBase
    {
        public TransferConfirmView View { get; set; }
    }

    public class FileUploadViewModel : ViewModelBase
    {
        public FileUploadView View { get; set; }
    }

    public class PhoneParameterDetailViewModel : ViewModelBase
    {
        public PhoneParameterDetailView View { get; set; }
        public string UserCardId { get; set; }
    }

    /// <summary>
    /// A parameter submitted for a card; executeType says which one (4: the brand).
    /// </summary>
    public class PhoneParameter
    {
        public string brand { get; set; }
        public int executeType { get; set; }
    }

    public class PhoneParameterViewModel : ViewModelBase
    {
        public PhoneParameterView View { get; set; }
        public string userCardId { get; set; }
        public PhoneParameter Parameter { get; } = new();

        private string _Brand;
        public string Brand { get => _Brand; set => Set(ref _Brand, value); }

        private List<string> _Brands;
        public List<string> Brands { get => _Brands; set => Set(ref _Brands, value); }

        public PhoneParameterViewModel()
        {
            // The task is discarded, so Brands stays null until the response arrives, and a failed
            // request does not reach the constructor's caller.
            _ = LoadBrands();
        }

        public async Task LoadBrands()
        {
            // Replaces the whole list, so the setter's change notification refreshes any binding.
            Brands = await CloudPhoneClient.Http.GetFromJsonAsync<List<string>>("brands");
        }

        /// <summary>
        /// Posts Parameter, not Brand, so the caller must fill Parameter.brand and executeType
        /// first. A non-success status throws.
        /// </summary>
        public async Task Ok()
        {
            (await CloudPhoneClient.Http.PostAsJsonAsync($"phones/{userCardId}/parameter", Parameter)).EnsureSuccessStatusCode();
        }
    }

    public class MachineMonitorItemViewModel : ViewModelBase
    {
        public MachineMonitorItemView View { get; set; }
        public Phone Phone { get; set; }

        private bool _IsSelected;
        public bool IsSelected { get => _IsSelected; set => Set(ref _IsSelected, value); }

        private int _Width, _Height;
        /// <summary>
        /// Cancels the tile's polling loop; Loaded creates it and Unloaded cancels it.
        /// </summary>
        private CancellationTokenSource _Fetching;

        /// <summary>
        /// Truncated to whole pixels. Both stay 0 until the first call.
        /// </summary>
        public void SizeChanged()
        {
            _Width = (int)View.ActualWidth;
            _Height = (int)View.ActualHeight;
        }

        public void Loaded()
        {
            View.xDiskName.Text = Phone.Name;
            // A new source on each load, so a view that loads again starts a fresh loop.
            _Fetching = new();
            _ = ShowScreen(View.ximgPreview, true, _Fetching.Token);
        }

        public void Unloaded()
        {
            _Fetching.Cancel();
            // EndSelectionBox skips items whose View is null, so tiles that are no longer loaded
            // end up unselected.
            View = null;
        }

        public void ClickOpenStreamWindow(MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Left)
            {
                return;
            }

            var screen = new Image();
            var open = new CancellationTokenSource();
            var window = new Window { Title = Phone.Name, Content = screen, Width = 360, Height = 640, Owner = Application.Current.MainWindow };
            // Closing the window stops only its own loop; the tile's loop runs on its own token.
            window.Closed += (s, a) => open.Cancel();
            window.Show();
            _ = ShowScreen(screen, false, open.Token);
        }

        /// <summary>
        /// Fetches the phone's screen into target once a second until the token is cancelled; a
        /// tile decodes it at the size that SizeChanged last kept.
        /// </summary>
        private async Task ShowScreen(Image target, bool atTileSize, CancellationToken token)
        {
            // The token is checked only here and Task.Delay is not given it, so a loop ends after
            // at most its current fetch and one wait.
            while (!token.IsCancellationRequested)
            {
                try
                {
                    var image = new BitmapImage();
                    image.BeginInit();
                    image.StreamSource = new MemoryStream(await CloudPhoneClient.Http.GetByteArrayAsync($"phones/{Phone.UserCardId}/screen"));
                    // A tile decodes at its last kept size; the stream window decodes the full
                    // image.
                    if (atTileSize)
                    {
                        image.DecodePixelWidth = _Width;
                        image.DecodePixelHeight = _Height;
                    }
                    image.EndInit();
                    target.Source = image;
                }
                catch (HttpRequestException)
                {
                }
                // A failed fetch keeps the previous image. The second of waiting runs after each
                // fetch ends, not at a fixed rate.
                await Task.Delay(1000);
            }
        }
    }

    public class MultiWinMonitorViewModel : ViewModelBase
    {
        /// <summary>
        /// How near MainGrid's top or bottom edge the pointer scrolls the list while a box is drawn.
        /// </summary>
        private const double ScrollEdge = 20;

        public MultiWinMonitorView View { get; set; }
        public ObservableCollection<MachineMonitorItemViewModel> Items { get; } = new();

        /// <summary>
        /// Non-null only while a drag is in progress; the move and end handlers return early
        /// without it.
        /// </summary>
        private Rectangle _SelectionBox;
        private double _StartX, _StartY;

        public async Task Load()
        {
            // Each call appends the listed phones to Items and does not clear it first.
            foreach (var phone in await CloudPhoneClient.Http.GetFromJsonAsync<List<Phone>>("phones"))
            {
                Items.Add(new MachineMonitorItemViewModel { Phone = phone });
            }
        }

        /// <summary>
        /// True once SyncOperaTipsView has stored the user's opt-out.
        /// </summary>
        public static bool SyncOpTipsOptedOut() => "1".Equals(VSQLite.ExecuteScalar("select sync_op from tips where id=$id", ("$id", "1")));

        public void ShowSyncOpTips()
        {
            if (!SyncOpTipsOptedOut())
            {
                VDialogPageView.Show(new SyncOperaTipsView());
            }
        }

        public void SelectionBoxMouseDown(MouseButtonEventArgs e, Canvas canvas)
        {
            var start = e.GetPosition(canvas);
            (_StartX, _StartY) = (start.X, start.Y);
            // The fill is DodgerBlue at alpha 40 of 255.
            _SelectionBox = new Rectangle { Width = 0, Height = 0, Stroke = Brushes.DodgerBlue, Fill = new SolidColorBrush(Color.FromArgb(40, 30, 144, 255)) };
            Canvas.SetLeft(_SelectionBox, _StartX);
            Canvas.SetTop(_SelectionBox, _StartY);
            canvas.Children.Add(_SelectionBox);
        }

        /// <summary>
        /// SelectionCanvas fills MainGrid, so a point on the grid is the same point on the canvas.
        /// </summary>
        public void SelectionBoxMouseMove(MouseEventArgs e, Grid grid, ScrollViewer scrollViewer)
        {
            if (_SelectionBox == null)
            {
                return;
            }

            var point = e.GetPosition(grid);
            // Left and top use the smaller coordinate and width and height the distance, so the
            // box can grow in any direction. A start of (100, 50) and a pointer at (40, 80) give
            // left 40, top 50, width 60 and height 30.
            Canvas.SetLeft(_SelectionBox, Math.Min(point.X, _StartX));
            Canvas.SetTop(_SelectionBox, Math.Min(point.Y, _StartY));
            _SelectionBox.Width = Math.Abs(point.X - _StartX);
            _SelectionBox.Height = Math.Abs(point.Y - _StartY);

            // Within 20 units of the grid's top or bottom edge, each move scrolls one line. With a
            // height of 800, that means below 20 or above 780.
            if (point.Y < ScrollEdge)
            {
                scrollViewer?.LineUp();
            }
            else if (point.Y > grid.ActualHeight - ScrollEdge)
            {
                scrollViewer?.LineDown();
            }
        }

        public void SelectionBoxMouseUp(MouseButtonEventArgs e, Canvas canvas) => EndSelectionBox(canvas);

        /// <summary>
        /// Leaving the canvas ends the box just as releasing the button does.
        /// </summary>
        public void SelectionBoxMouseLeave(MouseEventArgs e, Canvas canvas) => EndSelectionBox(canvas);

        /// <summary>
        /// Selects every loaded tile under the box and clears the others.
        /// </summary>
        private void EndSelectionBox(Canvas canvas)
        {
            if (_SelectionBox == null)
            {
                return;
            }

            var box = new Rect(Canvas.GetLeft(_SelectionBox), Canvas.GetTop(_SelectionBox), _SelectionBox.Width, _SelectionBox.Height);
            foreach (var item in Items)
            {
                // Each view's bounds are moved into canvas coordinates before the test, so the box
                // and the tiles are compared in the same space.
                item.IsSelected = item.View != null && box.IntersectsWith(item.View.TransformToVisual(canvas).TransformBounds(new Rect(item.View.RenderSize)));
            }
            canvas.Children.Remove(_SelectionBox);
            // Cleared, so later mouse moves do nothing until the next press.
            _SelectionBox = null;
        }
    }
}
