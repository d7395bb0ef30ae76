/*
 * The media type codes that Constants lists: TypeSubType holds the top-level types, and each
 * MediaTypeSubCode is "<subtype>.<file extension>", which Constants splits on the '.'; so a subtype
 * here has no '.' of its own.
 */
namespace Torvirix.CDAValidation.Entity
{
    /// <summary>
    /// Top-level part of a media type. The subtype half of each MediaTypeSubCode value goes after
    /// it, so Application with Pdf gives application/pdf.
    /// </summary>
    public static class TypeSubType
    {
        public const string Application = "application";
        public const string Image = "image";
        public const string Text = "text";
        public const string Video = "video";
    }

    /// <summary>
    /// Each value splits at its single '.' into subtype and file extension. For example,
    /// "svg+xml.svg" gives subtype svg+xml and extension svg. Subtypes may contain '-' or '+' but
    /// never '.'.
    /// </summary>
    public static class MediaTypeSubCode
    {
        public const string PlainText = "plain.txt";
        public const string Gif = "gif.gif";
        public const string Jpeg = "jpeg.jpg";
        public const string Png = "png.png";
        public const string Svg = "svg+xml.svg";
        public const string Tiff = "tiff.tif";
        public const string DICOM = "dicom.dcm";
        /// <summary>
        /// DICOM and Dicom hold the same string, as do Doc and MsWord, so a lookup by value cannot
        /// tell these names apart.
        /// </summary>
        public const string Dicom = "dicom.dcm";
        public const string FHIR = "fhir+json.json";
        public const string Json = "json.json";
        public const string Pdf = "pdf.pdf";
        public const string XJS = "x-javascript.js";
        /// <summary>
        /// Xml, Hl7Cda and both x-ethpmp codes share the xml extension, and Json and FHIR share
        /// json, so an extension alone can match more than one subtype.
        /// </summary>
        public const string Xml = "xml.xml";
        public const string Zip = "zip.zip";
        public const string Doc = "msword.doc";
        public const string MsWord = "msword.doc";
        public const string Docx = "vnd-openxmlformats-wordprocessingml.docx";
        public const string EThpmpprescription = "x-ethpmp-prescription.xml";
        public const string EThpmpdispenserecord = "x-ethpmp-dispenserecord.xml";
        public const string H7 = "x-hl7.h7";
        public const string Hl7 = "hl7-v2.hl7";
        public const string Hl7Cda = "hl7-cda+xml.xml";
        public const string MicrosoftAccess = "msaccess.mdb";
        public const string MultipartCda = "x-cda-multipart.zip";
        public const string OctetStream = "octet-stream.bin";
        public const string Ppa = "x-ppa.ppa";
        public const string RTF = "rtf.rtf";
        public const string Overnight = "x-overnight.ovn";
        public const string MP4 = "mp4.mp4";
        public const string MPeg = "mpeg.mpg";
    }
}
