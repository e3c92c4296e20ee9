/*
 * Declares two enumerations: ActivitySignal, with Actions, Input or Both, and ClockTextColor, a
 * set of ten named colors.
 */
namespace TimeControl
{
    public enum ActivitySignal
    {
        Actions = 0,
        Input = 1,
        Both = 2,
    }

    public enum ClockTextColor
    {
        White = 0,
        Yellow = 1,
        Orange = 2,
        Red = 3,
        Green = 4,
        Cyan = 5,
        Blue = 6,
        Pink = 7,
        Black = 8,
        Gray = 9,
    }
}
