/*
 * Drives a two-channel acquisition device through ADMHDriver and turns its raw sample codes into
 * fixed-length waves. Open picks a device id. Start pushes the Settings values to the device and
 * launches a background task. That task polls both channels every 10 ms and appends samples to
 * per-channel lists until each holds CycleLength values, then raises WaveArrived once and ends.
 * Consumers call GetWave per channel to take one cycle from the front of each list, and use
 * CodeToVoltage and IndexToTime to scale it. Stop cancels the task and waits on the shared
 * _running flag; RequestToReloadSettings makes the running task reapply Settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace LORSANIX
{
    class ADMH
    {
        /// <summary>
        /// Capacity of _readBuff in samples (33,554,432), and the length passed to every Data_Get
        /// call as the most it may return.
        /// </summary>
        const int BUFF_SIZE = 1024 * 1024 * 32;///<データ取得のときのバッファ


        public ADMHSettings Settings { get; set; }///<ADMHの設定

        #region Private プロパティ
        short _id;
        List<int> _ch1Buff;///<ADMHから読み取ったデータを格納しておくバッファ
        List<int> _ch2Buff;///<ADMHから読み取ったデータを格納しておくバッファ
        Action<Object> _waveArrived;///<ADMHから波形できたのを検出したら実行されるデリゲート
        bool _running;
        /// <summary>
        /// Set only when Open finds the TransLimit entry point in the loaded library; Start calls
        /// TransLimit only while this is true.
        /// </summary>
        bool _newDriver;
        CancellationTokenSource _cts;
        /// <summary>
        /// One scratch array reused for both channels; each read is copied into the matching list
        /// before the next Data_Get overwrites it.
        /// </summary>
        int[] _readBuff;
        /// <summary>
        /// Read and cleared by the polling task at the top of each loop pass.
        /// </summary>
        bool _requestToReloadSettings;
        #endregion

        #region イベント
        public event Action<Object> WaveArrived { add { _waveArrived += value; } remove { _waveArrived -= value; } }///<ADMHから波形できたのを検出したら実行されるイベント
        #endregion

        public ADMH()
        {
            _id = 0;
            _ch1Buff = new List<int>();
            _ch2Buff = new List<int>();
            _readBuff = new int[BUFF_SIZE];

        }

        public void Open(Int16 id)
        {
            // _id is assigned before the driver call, so it holds the requested id even if opening
            // fails.
            ADMHDriver.Open(_id = id);
            // Probes for TransLimit: a library without that export throws
            // EntryPointNotFoundException, which leaves _newDriver false.
            try
            {
                ADMHDriver.TransLimit(_id, 8096);
                _newDriver = true;
            }
            catch (EntryPointNotFoundException)
            {
            }
        }

        public void Open()
        {
            // Tries ids 0 to 15 in order and stops at the first that opens. A missing library
            // fails at once; any other failure moves on to the next id, and only the failure of id
            // 15 is rethrown.
            for (Int16 id = 0; id < 16; id++)
            {
                try
                {
                    Open(id);
                    break;
                }
                catch (DllNotFoundException)
                {
                    throw;
                }
                catch
                {
                    if (id == 15)
                    {
                        throw;
                    }
                }
            }
        }

        public void RequestToReloadSettings()
        {
            _requestToReloadSettings = true;
        }

        public void Start()
        {
            if (Settings == null)
            {
                throw new ArgumentNullException("プロパティADMH::Settingsがnullです．ADM2::Start()は内部でADM2::Settingsを参照します．");
            }

            _requestToReloadSettings = false;

            // Halts any run still on the device and drops buffered samples, so the new run starts
            // from empty lists.
            ADMHDriver.Adc_Stop(_id);

            _ch1Buff.Clear();
            _ch2Buff.Clear();

            if (_newDriver)
            {
                try
                {
                    // Transfer limit is 100 for cycles under 100 samples, otherwise CycleLength +
                    // 16, capped at 100,000: 50 gives 100, 4096 gives 4112, 200000 gives 100000.
                    ADMHDriver.TransLimit(_id, Math.Min(Settings.CycleLength < 100 ? 100 : Settings.CycleLength + 16, 1000 * 100));
                }
                catch (EntryPointNotFoundException)
                {
                }
            }

            ADMHDriver.Clock_Select(_id, Settings.ClockSource, Settings.ClockDivisionRatio, Settings.Average);
            ADMHDriver.InputType(_id, Settings.InputTypeCh1, Settings.InputTypeCh2);
            ADMHDriver.ThLevel_Set(_id, Settings.ThresholdLevel, Settings.ThresholdDeadZone);
            ADMHDriver.Adc_Start(_id, Settings.CycleLength, Settings.PretriggerLength, Settings.Triggermode, Settings.OperationMode, Settings.FetchedChannel);


            // Each Start gets a fresh token; the previous source is disposed first.
            if (_cts != null)
            {
                _cts.Dispose();
            }
            _cts = new CancellationTokenSource();
            var token = _cts.Token;


            _running = true;
            Task.Factory.StartNew(() =>
            {
                try
                {
                    // Repeats until a WaveArrived handler is attached and both lists hold at least
                    // CycleLength samples.
                    do
                    {

                        token.ThrowIfCancellationRequested();

                        // Reapplies the settings inside the polling task, between reads, in the
                        // same order Start uses.
                        if (_requestToReloadSettings)
                        {
                            _requestToReloadSettings = false;

                            ADMHDriver.Adc_Stop(_id);

                            _ch1Buff.Clear();
                            _ch2Buff.Clear();

                            ADMHDriver.Clock_Select(_id, Settings.ClockSource, Settings.ClockDivisionRatio, Settings.Average);
                            ADMHDriver.InputType(_id, Settings.InputTypeCh1, Settings.InputTypeCh2);
                            ADMHDriver.ThLevel_Set(_id, Settings.ThresholdLevel, Settings.ThresholdDeadZone);
                            ADMHDriver.Adc_Start(_id, Settings.CycleLength, Settings.PretriggerLength, Settings.Triggermode, Settings.OperationMode, Settings.FetchedChannel);

                        }

                        Thread.Sleep(10);

                        // Reset before each read because the driver writes the number of samples
                        // it returned back into length.
                        var length = BUFF_SIZE;
                        ADMHDriver.Data_Get(_id, Channel.CH1, _readBuff, ref length);
                        if (length > 0)
                        {
                            lock (_ch1Buff)
                            {
                                for (var i = 0; i < length; i++)
                                {
                                    _ch1Buff.Add(_readBuff[i]);
                                }
                            }
                        }

                        length = BUFF_SIZE;
                        ADMHDriver.Data_Get(_id, Channel.CH2, _readBuff, ref length);
                        if (length > 0)
                        {
                            lock (_ch2Buff)
                            {
                                for (var i = 0; i < length; i++)
                                {
                                    _ch2Buff.Add(_readBuff[i]);
                                }
                            }
                        }

                    } while (_waveArrived == null || _ch1Buff.Count < Settings.CycleLength || _ch2Buff.Count < Settings.CycleLength);
                    // _running is cleared before the handler runs, so a Stop made from the handler
                    // returns at once. The task ends after this single callback, and another wave
                    // needs another Start.
                    _running = false;

                    _waveArrived(this);
                }
                catch
                {
                    // Any failure, including the cancellation raised by Stop, ends the task with
                    // _running cleared, which is what Stop waits for.
                    _running = false;
                }
            });
        }

        public void Stop()
        {
            // Without a running task there is nothing to cancel, and the device is not told to
            // stop.
            if (!_running)
            {
                return;
            }

            if (_cts != null)
            {
                _cts.Cancel();
            }

            // Blocks the caller, checking every 33 ms, until the polling task has cleared
            // _running.
            while (_running)
            {
                Thread.Sleep(33);
            }

            // Device errors on stop are ignored, so Close still goes on to release the device.
            try
            {
                ADMHDriver.Adc_Stop(_id);
            }
            catch (System.IO.IOException) { }
            catch (ArgumentException) { }
        }

        public void SoftwareTrigger()
        {
            ADMHDriver.Trigger(_id);
        }

        public void Close()
        {
            Stop();
            ADMHDriver.Close(_id);
        }

        public Int32[] GetWave(Channel ch)
        {
            // Takes exactly CycleLength samples from the front of the list, leaving any extra
            // samples queued for the next call. Returns null when too few have arrived, or for a
            // channel other than CH1 or CH2.
            Int32 length = Settings.CycleLength;

            Int32[] retVal = null;
            if (ch == Channel.CH1)
            {
                if (length > _ch1Buff.Count)
                {
                    return null;
                }

                lock (_ch1Buff)
                {
                    retVal = _ch1Buff.GetRange(0, length).ToArray();
                    _ch1Buff.RemoveRange(0, length);
                }
            }
            else if (ch == Channel.CH2)
            {
                if (length > _ch2Buff.Count)
                {
                    return null;
                }
                lock (_ch2Buff)
                {
                    retVal = _ch2Buff.GetRange(0, length).ToArray();
                    _ch2Buff.RemoveRange(0, length);
                }
            }
            return retVal;
        }

        public Double CodeToVoltage(Int32 code, Channel ch)
        {
            InputType inTyp = ch == Channel.CH1 ? Settings.InputTypeCh1 : Settings.InputTypeCh2;
            if (inTyp == InputType.Unipolar)
            {
                // Unipolar: code × 2 / 32768, so 16384 gives 1.0 and 32768 gives 2.0.
                return code * 2.0 / (1 << 15);
            }
            else
            {
                // Bipolar: offset by 32768 then divided by 32768, so 0 gives −1.0, 32768 gives 0.0
                // and 49152 gives 0.5.
                return (code - (1 << 15)) / (double)(1 << 15);
            }
        }

        public Double[] CodeToVoltage(Int32[] codes, Channel ch)
        {
            var volts = new Double[codes.Length];
            for (int i = 0; i < codes.Length; i++)
            {
                volts[i] = CodeToVoltage(codes[i], ch);
            }

            return volts;
        }

        public Double IndexToTime(Int32 index)
        {
            // Each sample step lasts (ClockDivisionRatio + 1) / 200,000,000 s, counted from the
            // end of the pretrigger. With ratio 7, PretriggerLength 0 and index 100 this gives 8 /
            // 200e6 × 100 = 4 µs.
            return (Settings.ClockDivisionRatio + 1) / (double)(200 * 1000 * 1000) * (index - Settings.PretriggerLength);
        }
    }
}
