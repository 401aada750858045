// Stand-in for iTextSharpWeb (namespaces iTextSharpWeb.text, iTextSharpWeb.text.pdf and
// iTextSharpWeb.text.pdf.security), the maker's renamed build of iText, which is not served.
// These are thin types that hand on to iTextSharp.LGPLv2.Core 3.8.1 (namespaces iTextSharp.text,
// iTextSharp.text.pdf, iTextSharp.text.pdf.security). Only the members ServiceMethods calls are
// here, under the maker's names (BaseColor.BLACK, CryptoStandard.CMS, RenderingMode.DESCRIPTION, ...).
using System;
using System.Collections.Generic;
using System.IO;
using BcX509Certificate = Org.BouncyCastle.X509.X509Certificate;
using Lib = iTextSharp.text;
using LibPdf = iTextSharp.text.pdf;
using LibSec = iTextSharp.text.pdf.security;

namespace iTextSharpWeb.text
{
    /// <summary>Colour with the maker's upper-case constants.</summary>
    public class BaseColor : Lib.BaseColor
    {
        public static readonly BaseColor BLACK = new BaseColor(0, 0, 0);
        public static readonly BaseColor BLUE = new BaseColor(0, 0, 255);
        public static readonly BaseColor CYAN = new BaseColor(0, 255, 255);
        public static readonly BaseColor DARK_GRAY = new BaseColor(64, 64, 64);
        public static readonly BaseColor GRAY = new BaseColor(128, 128, 128);
        public static readonly BaseColor GREEN = new BaseColor(0, 255, 0);
        public static readonly BaseColor LIGHT_GRAY = new BaseColor(192, 192, 192);
        public static readonly BaseColor MAGENTA = new BaseColor(255, 0, 255);
        public static readonly BaseColor ORANGE = new BaseColor(255, 200, 0);
        public static readonly BaseColor PINK = new BaseColor(255, 175, 175);
        public static readonly BaseColor RED = new BaseColor(255, 0, 0);
        public static readonly BaseColor WHITE = new BaseColor(255, 255, 255);
        public static readonly BaseColor YELLOW = new BaseColor(255, 255, 0);

        public BaseColor(int red, int green, int blue) : base(red, green, blue) { }
    }

    public class Font : Lib.Font
    {
        public Font(Lib.Font other) : base(other) { }
    }

    public static class FontFactory
    {
        /// <summary>Registers a font file under an alias.</summary>
        public static void Register(string path, string alias)
        {
            Lib.FontFactory.Register(path, alias);
        }

        public static Font GetFont(string fontname, float size, int style, BaseColor color)
        {
            return new Font(Lib.FontFactory.GetFont(fontname, size, style, color));
        }
    }

    public class Rectangle : Lib.Rectangle
    {
        public Rectangle(float llx, float lly, float urx, float ury) : base(llx, lly, urx, ury) { }
        public Rectangle(Lib.Rectangle rect) : base(rect) { }
    }

    public static class PageSize
    {
        public static readonly Rectangle A4 = new Rectangle(Lib.PageSize.A4);
    }

    public class Document : Lib.Document
    {
        public Document(Rectangle pageSize, float marginLeft, float marginRight, float marginTop, float marginBottom)
            : base(pageSize, marginLeft, marginRight, marginTop, marginBottom) { }

        public bool Add(Image image)
        {
            return base.Add(image.Inner);
        }
    }

    public class Chunk : Lib.Chunk
    {
        public Chunk(string content) : base(content) { }
        public Chunk(string content, Font font) : base(content, font) { }
    }

    public class Anchor : Lib.Anchor
    {
        public Anchor(string content, Font font) : base(content, font) { }
    }

    public class Paragraph : Lib.Paragraph
    {
        public Paragraph() : base() { }

        /// <summary>Adds the library image the wrapper holds.</summary>
        public bool Add(Image image)
        {
            return base.Add(image.Inner);
        }
    }

    public class List : Lib.List
    {
        public List() : base() { }
    }

    public class ListItem : Lib.ListItem
    {
        public ListItem(string content, Font font) : base(content, font) { }
    }

    /// <summary>
    /// Holds a library image (the library's Image is abstract and made by its GetInstance
    /// factories). Casting to Rectangle gives the image's unscaled bounds.
    /// </summary>
    public class Image
    {
        private readonly Lib.Image _inner;

        private Image(Lib.Image inner)
        {
            _inner = inner;
        }

        public Lib.Image Inner { get { return _inner; } }

        /// <summary>
        /// Loads an image from a path or URL. A "file:" URL is read as a local path, which the
        /// library's own URL handling does not do for every form ("file:////abs/path").
        /// </summary>
        public static Image GetInstance(string filename)
        {
            string path = filename;
            if (path.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
            {
                string local = path.Substring("file:".Length).TrimStart('/');
                if (File.Exists(local))
                {
                    path = local;
                }
                else if (File.Exists("/" + local))
                {
                    path = "/" + local;
                }
            }
            if (File.Exists(path))
            {
                return new Image(Lib.Image.GetInstance(File.ReadAllBytes(path)));
            }
            return new Image(Lib.Image.GetInstance(filename));
        }

        public int Alignment
        {
            set { _inner.Alignment = value; }
        }

        public void ScaleAbsolute(float newWidth, float newHeight)
        {
            _inner.ScaleAbsolute(newWidth, newHeight);
        }

        public static explicit operator Rectangle(Image image)
        {
            return new Rectangle(image._inner.Left, image._inner.Bottom, image._inner.Right, image._inner.Top);
        }
    }
}

namespace iTextSharpWeb.text.pdf
{
    using iTextSharpWeb.text;

    public static class PdfWriter
    {
        public static LibPdf.PdfWriter GetInstance(Document document, Stream os)
        {
            return LibPdf.PdfWriter.GetInstance(document, os);
        }
    }

    public class PdfReader : LibPdf.PdfReader
    {
        public PdfReader(string filename) : base(filename) { }
    }

    /// <summary>
    /// Stamper over a library stamper. The library stamper is made when first needed: a signing
    /// stamper (library CreateSignature) once the signature appearance is asked for, otherwise a
    /// plain one at Close. So a stamper from CreateSignature that is closed without being signed
    /// (no token present) still writes the copy, encrypted when SetEncryption was called.
    /// </summary>
    public class PdfStamper
    {
        private readonly PdfReader _reader;
        private readonly Stream _os;
        private readonly char _pdfVersion;
        private readonly bool _forSignature;
        private LibPdf.PdfStamper _inner;
        private PdfSignatureAppearance _appearance;
        private bool _encrypt;
        private bool _strength128Bits;
        private string _userPassword;
        private string _ownerPassword;
        private int _permissions;
        private bool _closed;

        public PdfStamper(PdfReader reader, Stream os, char pdfVersion) : this(reader, os, pdfVersion, false) { }

        private PdfStamper(PdfReader reader, Stream os, char pdfVersion, bool forSignature)
        {
            _reader = reader;
            _os = os;
            _pdfVersion = pdfVersion;
            _forSignature = forSignature;
        }

        public static PdfStamper CreateSignature(PdfReader reader, Stream os, char pdfVersion)
        {
            return new PdfStamper(reader, os, pdfVersion, true);
        }

        public void SetEncryption(bool strength128Bits, string userPassword, string ownerPassword, int permissions)
        {
            if (_inner != null)
            {
                _inner.SetEncryption(strength128Bits, userPassword, ownerPassword, permissions);
                return;
            }
            _encrypt = true;
            _strength128Bits = strength128Bits;
            _userPassword = userPassword;
            _ownerPassword = ownerPassword;
            _permissions = permissions;
        }

        public PdfSignatureAppearance SignatureAppearance
        {
            get
            {
                if (!_forSignature)
                {
                    return null;
                }
                if (_appearance == null)
                {
                    _appearance = new PdfSignatureAppearance(this, Open(true).SignatureAppearance);
                }
                return _appearance;
            }
        }

        private LibPdf.PdfStamper Open(bool signature)
        {
            if (_inner == null)
            {
                _inner = signature
                    ? LibPdf.PdfStamper.CreateSignature(_reader, _os, _pdfVersion)
                    : new LibPdf.PdfStamper(_reader, _os, _pdfVersion);
                if (_encrypt)
                {
                    _inner.SetEncryption(_strength128Bits, _userPassword, _ownerPassword, _permissions);
                }
            }
            return _inner;
        }

        /// <summary>Set once a signature has been written; signing closes the library stamper.</summary>
        internal void MarkClosed()
        {
            _closed = true;
        }

        public void Close()
        {
            if (_closed)
            {
                return;
            }
            _closed = true;
            Open(false).Close();
        }
    }

    /// <summary>Signature appearance over the library's, with the maker's member names.</summary>
    public class PdfSignatureAppearance
    {
        public enum RenderingMode
        {
            DESCRIPTION
        }

        private readonly LibPdf.PdfSignatureAppearance _inner;

        internal PdfSignatureAppearance(PdfStamper stamper, LibPdf.PdfSignatureAppearance inner)
        {
            Stamper = stamper;
            _inner = inner;
        }

        internal PdfStamper Stamper { get; private set; }

        public LibPdf.PdfSignatureAppearance Inner { get { return _inner; } }

        /// <summary>
        /// Places a new signature field on a page. The library has no fourth argument; a page
        /// below 1 (the caller's "all pages" choice) leaves the signature invisible, since the
        /// library places a field on one page only.
        /// </summary>
        public void SetVisibleSignature(Rectangle pageRect, int page, string fieldName, bool allPages)
        {
            if (page < 1)
            {
                return;
            }
            _inner.SetVisibleSignature(pageRect, page, fieldName);
        }

        public bool Acro6Layers
        {
            set { _inner.Acro6Layers = value; }
        }

        public int CertificationLevel
        {
            set { _inner.CertificationLevel = value; }
        }

        public string Reason
        {
            set { _inner.Reason = value; }
        }

        public string Contact
        {
            set { _inner.Contact = value; }
        }

        public string Location
        {
            set { _inner.Location = value; }
        }

        public RenderingMode SignatureRenderingMode
        {
            set { _inner.Render = LibPdf.PdfSignatureAppearance.SignatureRender.Description; }
        }
    }
}

namespace iTextSharpWeb.text.pdf.security
{
    public enum CryptoStandard
    {
        CMS
    }

    public interface IExternalSignature : LibSec.IExternalSignature
    {
    }

    /// <summary>Signs with the private key of a Windows certificate (library class).</summary>
    public class X509Certificate2Signature : LibSec.X509Certificate2Signature, IExternalSignature
    {
        public X509Certificate2Signature(System.Security.Cryptography.X509Certificates.X509Certificate2 certificate, string hashAlgorithm)
            : base(certificate, hashAlgorithm) { }
    }

    public static class MakeSignature
    {
        /// <summary>
        /// Detached CMS signature through the library's MakeSignature. Signing closes the
        /// stamper, so a later PdfStamper.Close does nothing.
        /// </summary>
        public static void SignDetached(PdfSignatureAppearance sap, IExternalSignature externalSignature,
            ICollection<BcX509Certificate> chain, ICollection<LibSec.ICrlClient> crlList,
            LibPdf.IOcspClient ocspClient, LibPdf.ITsaClient tsaClient, int estimatedSize, CryptoStandard sigtype)
        {
            LibSec.MakeSignature.SignDetached(sap.Inner, externalSignature, chain, crlList, ocspClient, tsaClient,
                estimatedSize, LibSec.CryptoStandard.Cms);
            sap.Stamper.MarkClosed();
        }
    }
}
