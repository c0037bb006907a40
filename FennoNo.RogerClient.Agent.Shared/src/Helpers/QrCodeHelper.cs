using QRCoder;

namespace FennoNo.RogerClient.Agent.Shared.Helpers;

public static class QrCodeHelper
{
    /// <summary>
    /// A bitmap of the text as a QR code at ECC level Q, pixelsPerModule pixels per module.
    /// </summary>
    public static byte[] CreateQrCodeByteImageSource(string text, int pixelsPerModule)
    {
        var qrCode = new QRCodeGenerator().CreateQrCode(text, QRCodeGenerator.ECCLevel.Q);
        return new BitmapByteQRCode(qrCode).GetGraphic(pixelsPerModule);
    }
}
