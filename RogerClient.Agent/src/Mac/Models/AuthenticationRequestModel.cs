/*
 * Wraps an authentication response for display. The constructor copies its codes, complete
 * verification URI and expiry into settable properties, keeps the response itself read-only, and
 * renders that URI as a QR code image.
 */
using QRCoder;
using AppKit;
using Foundation;
using FennoNo.RogerClient.Application.Shared.RestApi.Authentication;

namespace RogerClient.Agent.Mac.Models
{
    public class AuthenticationRequestModel
    {
        public NSImage QrCode { get; set; }
        public string DeviceCode { get; set; }
        public string UserCode { get; set; }
        public string VerificationUriComplete { get; set; }
        public DateTime ExpiresAt { get; set; }
        public AuthenticateResponse AuthenticationResponse { get; private set; }

        public AuthenticationRequestModel(AuthenticateResponse authenticationResponse)
        {
            AuthenticationResponse = authenticationResponse;
            DeviceCode = authenticationResponse.DeviceCode;
            VerificationUriComplete = authenticationResponse.VerificationUriComplete;
            ExpiresAt = authenticationResponse.ExpiresAt;
            UserCode = authenticationResponse.UserCode;
            // Error-correction level Q lets the code still be read with roughly a quarter of it
            // damaged or covered.
            var qrCode = new QRCodeGenerator().CreateQrCode(VerificationUriComplete, QRCodeGenerator.ECCLevel.Q);
            // Each QR module is drawn 20 pixels square, and the resulting bitmap bytes become the
            // NSImage.
            var image = new BitmapByteQRCode(qrCode).GetGraphic(20);
            NSData codeData = NSData.FromArray(image);
            QrCode = new NSImage(codeData);
        }
    }
}
