/*
 * Enumerations for configuring a two-channel acquisition device and its spectrum display. The
 * byte-backed ones carry explicit numeric values, while ScaleMode and WindowFunction use default
 * ordering.
 */
namespace LORSANIX
{
    public enum InputType : byte
    {
        Bipolar = 0,
        Unipolar = 1,
    }

    public enum Channel : byte
    {
        CH1 = 0,
        CH2 = 1,
    }

    public enum OperationMode : byte
    {
        Continuance = 0,
        Trigger = 1,
    }

    public enum Triggermode : byte
    {
        External = 0,
        Rising = 1,
        Falling = 2,
        Software = 3,
    }

    public enum FetchedChannel : byte
    {
        Both = 0,
        OnlyCH1 = 1,
    }

    /// <summary>
    /// The explicit values are part of each member's identity, so renumbering changes what the
    /// stored byte means.
    /// </summary>
    public enum ClockSource : byte
    {
        Int200Meg = 0,
        Int20Meg48 = 1,
        Int16Meg384 = 2,
        Int12Meg8 = 3,
        Int1Meg92 = 4,
        External = 5,
    }

    public enum ScaleMode
    {
        LOGARITHMIC,
        LINEAR,
    }

    public enum WindowFunction
    {
        RECT,
        HANN,
        HAMMING,
        FLAT_TOP,
        SINE,
        BLACKMAN,
    }
}
