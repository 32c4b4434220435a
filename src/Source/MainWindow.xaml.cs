/*
 * Code-behind for the main window. It sets a MainWindowVM as the data context and handles the
 * window's own drag, close, maximize and minimize controls. It also saves the GridScreen element
 * as a PNG, commits text boxes on Enter, and steps a panel's opacity on click.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Media;

namespace LORSANIX
{
    /// <summary>
    /// MainWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class MainWindow : Window
    {
        #region コンストラクタ
        public MainWindow()
        {
            InitializeComponent();
            this.DataContext = new MainWindowVM();
            // Left-button presses that reach the window start a window drag.
            this.MouseLeftButtonDown += (o, e) => DragMove();
        }
        #endregion

        #region イベント
        void SaveButtonClicked(object sender, RoutedEventArgs e)
        {
            // Starts from 96 dpi and scales by the device transform so the bitmap matches the
            // screen's pixel density; with 150% scaling M11 is 1.5, giving 144 dpi.
            var dpi = new Point(96, 96);
            {
                var source = PresentationSource.FromVisual(Application.Current.MainWindow);
                if (source != null && source.CompositionTarget != null)
                {
                    dpi.X *= source.CompositionTarget.TransformToDevice.M11;
                    dpi.Y *= source.CompositionTarget.TransformToDevice.M22;
                }
            }

            var bmp = new RenderTargetBitmap((int)GridScreen.ActualWidth, (int)GridScreen.ActualHeight, dpi.X, dpi.Y, PixelFormats.Pbgra32);
            bmp.Render(GridScreen);

            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bmp));

            var dt = DateTime.Now;
            // The name is the local time as yyyyMMdd_HHmmss_fff.png, relative to the current
            // working directory.
            var path = dt.Year.ToString("D4") + dt.Month.ToString("D2") + dt.Day.ToString("D2") + "_" + dt.Hour.ToString("D2") + dt.Minute.ToString("D2") + dt.Second.ToString("D2") + "_" + dt.Millisecond.ToString("D3") + ".png";
            // Any failure to open or write the file is shown in an error dialog instead of
            // propagating.
            try
            {
                using (var f = File.Open(path, FileMode.Create))
                {
                    encoder.Save(f);
                }
            }
            catch
            {
                MessageBox.Show("同盟のファイルが既に存在するかアクセス権がありません．", "ファイルを作成できません．", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        void CloseButtonClicked(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        void MaximizeRestoreButtonClicked(object sender, RoutedEventArgs e)
        {
            this.WindowState = (this.WindowState == WindowState.Normal) ? WindowState.Maximized : WindowState.Normal;
        }

        void MinimizeButtonClicked(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }

        private void TextBox_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter)
            {
                return;
            }
            var t = sender as TextBox;
            if (t == null)
            {
                return;
            }
            // Pushes the text into the bound source when Enter is released.
            t.GetBindingExpression(TextBox.TextProperty).UpdateSource();
        }

        void StackPanel_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var s = sender as StackPanel;
            if (s == null)
            {
                return;
            }

            // Each click lowers opacity by 0.25, cycling 1, 0.75, 0.5, 0.25, 0, then back to 1
            // when it would go below zero.
            s.Opacity -= 0.25;
            if (s.Opacity < 0)
            {
                s.Opacity = 1;
            }
        }
        #endregion

        
    }
}
