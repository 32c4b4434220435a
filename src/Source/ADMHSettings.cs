/*
 * Plain set of acquisition parameters. FFTAnalyserSettings.CreateADMHSettings fills it and ADMH
 * passes it to the driver on Start or reload. CycleLength is the samples per wave, which
 * CreateADMHSettings sets to 2 raised to CycleLength_ExponentOf2.
 */
using System;

namespace LORSANIX
{
    public class ADMHSettings
    {
        public Int32 CycleLength { get; set; }
        public Int32 CycleLength_ExponentOf2 { get; set; }
        public Int32 PretriggerLength { get; set; }
        public Triggermode Triggermode { get; set; }
        public OperationMode OperationMode { get; set; }
        public FetchedChannel FetchedChannel { get; set; }
        public ClockSource ClockSource { get; set; }
        public Int16 ClockDivisionRatio { get; set; }
        public Int16 Average { get; set; }///<平均化動作データの数
        public Int32 ThresholdLevel { get; set; }///<スレッショルド動作時のスレッショルド値
        public Int32 ThresholdDeadZone { get; set; }
        public InputType InputTypeCh1 { get; set; }
        public InputType InputTypeCh2 { get; set; }
        public WindowFunction WindowFunction { get; set; }
    }
}
