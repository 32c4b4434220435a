/*
 * Drives a two-channel spectrum display from an ADMH device. The start/stop command opens the
 * device, applies settings built from FFTSettings, hooks WaveArrived and fires a software trigger.
 * Each arrival stops the device, reads both channels, then converts, windows and transforms them.
 * It then queues drawing onto the UI thread, which applies fresh settings and triggers again, so
 * captures repeat in a loop. The field m_admh is shared by both paths and is null while stopped; a
 * 250 ms timer keeps DateTimeNow current.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Threading;
using System.Windows.Threading;

namespace LORSANIX
{
    /// <summary>
    /// Derives from DependencyObject so DateTimeNow can be a dependency property that bindings
    /// observe.
    /// </summary>
    class MainWindowVM : DependencyObject
    {
        public static readonly DependencyProperty DateTimeNowProperty =
            DependencyProperty.Register("DateTimeNow", typeof(DateTime), typeof(MainWindowVM));

        private DispatcherTimer m_timer;
        /// <summary>
        /// Minimal ICommand over delegates: CanExecute is true when no predicate was given, and
        /// CanExecuteChanged is forwarded to CommandManager.RequerySuggested so WPF re-queries on
        /// its own schedule.
        /// </summary>
        private class SimpleCommand : ICommand
        {
            private Action<object> m_action;
            private Func<object, bool> m_canExecute;

            public SimpleCommand(Action<object> action)
            {
                this.m_action = action;
            }

            public SimpleCommand(Action<object> action, Func<object, bool> canExecute)
            {
                this.m_action = action;
                this.m_canExecute = canExecute;
            }

            public bool CanExecute(object parameter)
            {
                return m_canExecute == null || m_canExecute(parameter);
            }

            public event EventHandler CanExecuteChanged
            {
                add { CommandManager.RequerySuggested += value; }
                remove { CommandManager.RequerySuggested -= value; }
            }

            public void Execute(object parameter)
            {
                if (m_action != null) m_action(parameter);
            }
        }
        /// <summary>
        /// Null means stopped; non-null means opened and acquiring.
        /// </summary>
        private ADMH m_admh;

        public ICommand StartStopCommand { private set; get; }
        public ICommand SaveCommand { private set; get; }
        public ICommand ImageScreenGridSizeChangedCommand { private set; get; }
        public ICommand ZoomToFitCommand { private set; get; }
        public ICommand WindowClosingCommand { private set; get; }
        public ICommand ButtonsKeyDownCommand { private set; get; }

        public FFTAnalyserSettings FFTSettings { set; get; }
        public FFTAnalyserScreen FFTScreen { set; get; }

        public DateTime DateTimeNow
        {
            get { return (DateTime)GetValue(DateTimeNowProperty); }
            set { SetValue(DateTimeNowProperty, value); }
        }

        public MainWindowVM()
        {
            FFTSettings = new FFTAnalyserSettings();
            FFTScreen = new FFTAnalyserScreen();

            // Returning early when either channel is null also skips the restart queued below, so
            // acquisition halts until start/stop is toggled again.
            Action<object> adcResultArrived = delegate(object sender)
            {
                var admh = m_admh; //UIスレッドがm_admhをnullにしても、ここでは同じデバイスを使う
                if (admh == null) return;
                admh.Stop();

                int[] waveformADC1 = admh.GetWave(Channel.CH1);
                int[] waveformADC2 = admh.GetWave(Channel.CH2);
                if (waveformADC1 == null) return;
                if (waveformADC2 == null) return;

				double[] waveform1;
				double[] waveform2;
					
				// Both channels take the same path: codes to voltages, the device's window
				// function, then FFT with CycleLength_ExponentOf2 passed as it stands.
				waveform1 = admh.CodeToVoltage(waveformADC1, Channel.CH1);
				waveform1 = waveform1.ApplyWindowFunction(admh.Settings.WindowFunction);
				waveform1 = waveform1.FFT(admh.Settings.CycleLength_ExponentOf2);

				waveform2 = admh.CodeToVoltage(waveformADC2, Channel.CH2);
				waveform2 = waveform2.ApplyWindowFunction(admh.Settings.WindowFunction);
				waveform2 = waveform2.FFT(admh.Settings.CycleLength_ExponentOf2);
	
                // BeginInvoke queues the drawing without blocking this handler, and everything
                // touching the screen or restarting runs on the UI thread.
                this.Dispatcher.BeginInvoke((Action)(() =>
                {
                    // A mismatch also means a stop or restart happened after this capture, so the
                    // stale spectrum is dropped and no new trigger is issued.
                    if (m_admh != admh) return; //リストが開かれた後にCloseすると既に中身がnullになっているのでここでもチェック
                        FFTScreen.Lock();
                        FFTScreen.Clear();
                        FFTScreen.DrawGrid();

                        FFTScreen.DrawWaveform(waveform1, waveform2, FFTSettings);

                        FFTScreen.Unlock();

                    // Settings are rebuilt from FFTSettings on every cycle, so UI changes take
                    // effect on the next capture; Start then SoftwareTrigger begin it.
                    m_admh.Settings = FFTSettings.CreateADMHSettings();
					m_admh.Start();
                    m_admh.SoftwareTrigger();
                }));
            };

            StartStopCommand = new SimpleCommand((e) =>
            {
                try
                {
                    if (m_admh == null)
                    {
                        FFTScreen.Lock();
                        FFTScreen.Clear();
                        FFTScreen.DrawGrid();
                        FFTScreen.Unlock();

                        // Open must precede setting Settings, and the handler is attached before
                        // Start so the first capture is not missed.
                        m_admh = new ADMH();
						m_admh.Open();
                        m_admh.Settings = FFTSettings.CreateADMHSettings();

                        m_admh.WaveArrived += adcResultArrived;
                        m_admh.Start();
                        m_admh.SoftwareTrigger();
                    }
                    else
                    {
						// After nulling, any drawing already queued fails the check in the arrival
						// handler and is discarded.
						m_admh.Close();
                        m_admh = null;
                    }
                }
                catch (DllNotFoundException)
                {
					// The device is dropped without Close here, unlike the general failure path
					// below.
					m_admh = null;
                    MessageBox.Show("ドライバが正しくインストールされていない可能性があります．ドライバの正しいインストール方法については取扱説明書またはドライバインストール説明書を参照ください．",
                        "動作に必要なDLLのリンクに失敗しました．", MessageBoxButton.OK, MessageBoxImage.Error); 
                }
                catch
                {
                    if (m_admh != null)
                    {
                        m_admh.Close();
                        m_admh = null;
                    }

                    MessageBox.Show("デバイスが接続されていないかドライバが正しくインストールされていない可能性があります．",
                        "デバイスが見つかりません．",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                }
            });

            SaveCommand = new SimpleCommand((e) =>
            {
            });

            ImageScreenGridSizeChangedCommand = new SimpleCommand(
                (e) =>
                {
                    // Width and height are truncated to whole pixels before the bitmap is rebuilt
                    // at the window's DPI.
                    var ei = e as SizeChangedEventArgs;
                    var dpi = GetMainWindowDPI();
                    FFTScreen.CreateNewOscilloscopeBitmap((int)ei.NewSize.Width,  (int)ei.NewSize.Height, dpi.X, dpi.Y);
                },
                (e) => { return true; }
            );

            ZoomToFitCommand = new SimpleCommand((e) =>
            {
                // For example, an Operatingfrequency of 1000 gives Centre 250 and Span 500.
                FFTSettings.Centre = FFTSettings.Operatingfrequency / 4;
                FFTSettings.Span = FFTSettings.Operatingfrequency / 2;
            });

            WindowClosingCommand = new SimpleCommand(
                (e) =>
                {
                    // StartStopCommand toggles, so this stops only because CanExecute limits it to
                    // an open device.
                    StartStopCommand.Execute(null);
                },
                (e) =>
                {
                    return m_admh != null;
                }
                );

            ButtonsKeyDownCommand = new SimpleCommand(
                (e) =>
                {
                    // Same toggle and guard as the closing command.
                    StartStopCommand.Execute(null);
                },
                (e) =>
                {
                    return m_admh != null;
                }
                );


            // A DispatcherTimer raises Tick on the UI thread, so DateTimeNow can be set directly.
            m_timer = new DispatcherTimer();
            m_timer.Interval = new TimeSpan(0, 0, 0, 0, 250);
            m_timer.Tick += (sender, e) =>
            {
                DateTimeNow = DateTime.Now;
            };
            m_timer.Start();
        }

        private Point GetMainWindowDPI()
        {
            // Starts at 96 and scales by the device transform; a 1.25 scale gives 120. Without a
            // presentation source, 96 is returned.
            Point dpi = new Point(96, 96);
            var presentationSource = PresentationSource.FromVisual(Application.Current.MainWindow);
            if (presentationSource != null && presentationSource.CompositionTarget != null)
            {
                dpi.X = dpi.X * presentationSource.CompositionTarget.TransformToDevice.M11;
                dpi.Y = dpi.Y * presentationSource.CompositionTarget.TransformToDevice.M22;
            }
            return dpi;
        }
    }
}
