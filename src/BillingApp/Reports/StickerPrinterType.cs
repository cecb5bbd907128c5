/*
 * Names four sticker printer kinds, one of them Auto.
 */
namespace BillingApp.Reports;

public enum StickerPrinterType
{
    Auto,
    Tspl,
    EscPos,
    WindowsDriver
}
