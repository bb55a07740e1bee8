/*
 * Lists the hardware families; LedControl opens its light driver by the member's name.
 */
namespace HpMssIO
{
    public enum SystemFamily
    {
        Undefined,
        HPEX48x,
        AcerH340
    }
}
