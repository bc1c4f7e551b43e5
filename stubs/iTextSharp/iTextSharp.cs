// Stand-in for iTextSharp 5 (not served here): only the members that SellerSign's FormMain calls,
// each handed on to iTextSharp.LGPLv2.Core, which does the real PDF and signature work.
extern alias lgpl;

using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Core = lgpl::iTextSharp.text;
using CorePdf = lgpl::iTextSharp.text.pdf;
using CoreSecurity = lgpl::iTextSharp.text.pdf.security;

namespace iTextSharp.text
{
    public class Rectangle
    {
        internal readonly Core.Rectangle Inner;

        internal Rectangle(Core.Rectangle inner)
        {
            Inner = inner;
        }

        public Rectangle(float llx, float lly, float urx, float ury)
            : this(new Core.Rectangle(llx, lly, urx, ury))
        {
        }

        public float Height { get { return Inner.Height; } }

        public float Width { get { return Inner.Width; } }
    }

    public class Image
    {
        internal Core.Image Inner;

        public static Image GetInstance(System.Drawing.Image image, ImageFormat format)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                image.Save(ms, format);
                return new Image { Inner = Core.Image.GetInstance(ms.ToArray()) };
            }
        }
    }

    public class BaseColor
    {
        internal Core.BaseColor Inner;

        public static readonly BaseColor WHITE = new BaseColor { Inner = Core.BaseColor.White };
    }

    public class Font
    {
        public enum FontFamily { COURIER = Core.Font.COURIER }

        public const int NORMAL = Core.Font.NORMAL;

        internal readonly Core.Font Inner;

        public Font(FontFamily family, float size, int style, BaseColor color)
        {
            Inner = new Core.Font((int)family, size, style, color.Inner);
        }
    }
}

namespace iTextSharp.text.pdf
{
    public class PdfReader : IDisposable
    {
        internal readonly CorePdf.PdfReader Inner;

        public PdfReader(byte[] pdfIn)
        {
            Inner = new CorePdf.PdfReader(pdfIn);
        }

        public PdfReader(Stream isp)
        {
            Inner = new CorePdf.PdfReader(isp, false);
        }

        public int NumberOfPages { get { return Inner.NumberOfPages; } }

        public Rectangle GetPageSize(int index)
        {
            return new Rectangle(Inner.GetPageSize(index));
        }

        public void Dispose()
        {
            Inner.Dispose();
        }
    }

    public class PdfStamper : IDisposable
    {
        internal readonly CorePdf.PdfStamper Inner;
        private readonly PdfSignatureAppearance appearance;

        private PdfStamper(CorePdf.PdfStamper inner)
        {
            Inner = inner;
            appearance = new PdfSignatureAppearance(inner.SignatureAppearance);
        }

        public static PdfStamper CreateSignature(PdfReader reader, Stream os, char pdfVersion)
        {
            return new PdfStamper(CorePdf.PdfStamper.CreateSignature(reader.Inner, os, pdfVersion));
        }

        public static PdfStamper CreateSignature(PdfReader reader, Stream os, char pdfVersion, string tempFile, bool append)
        {
            return new PdfStamper(CorePdf.PdfStamper.CreateSignature(reader.Inner, os, pdfVersion, tempFile, append));
        }

        public PdfSignatureAppearance SignatureAppearance { get { return appearance; } }

        public void Dispose()
        {
            Inner.Dispose();
        }
    }

    public class PdfSignatureAppearance
    {
        public enum RenderingMode { GRAPHIC_AND_DESCRIPTION }

        internal readonly CorePdf.PdfSignatureAppearance Inner;
        private Image signatureGraphic;
        private Font layer2Font;

        internal PdfSignatureAppearance(CorePdf.PdfSignatureAppearance inner)
        {
            Inner = inner;
            Inner.Acro6Layers = true;
        }

        public string Reason
        {
            get { return Inner.Reason; }
            set { Inner.Reason = value; }
        }

        public Image SignatureGraphic
        {
            get { return signatureGraphic; }
            // Null throws here because value.Inner is read, whereas iTextSharp 5 accepts null for
            // the graphic; Layer2Font below acts the same way.
            set { signatureGraphic = value; Inner.SignatureGraphic = value.Inner; }
        }

        /// <summary>
        /// The assigned mode is ignored and the getter gives a fixed value, so every signature
        /// renders graphic and description, unlike iTextSharp 5, which also offers DESCRIPTION,
        /// NAME_AND_DESCRIPTION and GRAPHIC.
        /// </summary>
        public RenderingMode SignatureRenderingMode
        {
            get { return RenderingMode.GRAPHIC_AND_DESCRIPTION; }
            set { Inner.Render = CorePdf.PdfSignatureAppearance.SignatureRender.GraphicAndDescription; }
        }

        public Font Layer2Font
        {
            get { return layer2Font; }
            set { layer2Font = value; Inner.Layer2Font = value.Inner; }
        }

        public void SetVisibleSignature(Rectangle pageRect, int page, string fieldName)
        {
            Inner.SetVisibleSignature(pageRect.Inner, page, fieldName);
        }
    }
}

namespace iTextSharp.text.pdf.security
{
    public enum CryptoStandard { CMS }

    public class X509Certificate2Signature
    {
        internal readonly CoreSecurity.X509Certificate2Signature Inner;

        public X509Certificate2Signature(X509Certificate2 certificate, string hashAlgorithm)
        {
            Inner = new CoreSecurity.X509Certificate2Signature(certificate, hashAlgorithm);
        }
    }

    public static class MakeSignature
    {
        public static void SignDetached(PdfSignatureAppearance sap, X509Certificate2Signature externalSignature,
            ICollection<Org.BouncyCastle.X509.X509Certificate> chain, object crlList, object ocspClient, object tsaClient,
            int estimatedSize, CryptoStandard sigtype)
        {
            // The CRL list, OCSP client, TSA client and sigtype are dropped, so no revocation data
            // or timestamp is embedded and CMS is always used, whereas iTextSharp 5 honours them
            // and also offers CADES.
            CoreSecurity.MakeSignature.SignDetached(sap.Inner, externalSignature.Inner, chain, null, null, null,
                estimatedSize, CoreSecurity.CryptoStandard.Cms);
        }
    }
}
