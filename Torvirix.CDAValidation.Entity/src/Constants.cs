/*
 * Holds the namespace URIs, date patterns and attachment media-type tables that validation code
 * reads through static getters, each built once when the class is first used. The restricted table
 * lists allowed subtype codes under each top-level media type. The file-extension list and the
 * unrestricted table are both derived from it, so it must be initialised first. The unrestricted
 * table merges the restricted one with a wider set, and the executable table holds subtypes listed
 * apart. Getters hand out the same array, list and dictionary instances on every call.
 */
namespace Torvirix.CDAValidation.Entity
{
    using System.Collections.Generic;
    using System.Linq;

    public partial class Constants
    {
        /// <summary>
        /// Namespace URIs are stored bare here; the getters below return either the bare URI or a
        /// braced form.
        /// </summary>
        private const string _hl7Ns = "urn:hl7-org:v3";
        private const string _xsi = "http://www.w3.org/2001/XMLSchema-instance";
        private const string _xsd = "http://www.w3.org/2001/XMLSchema";
        private const string _extNs = "http://ns.electronichealth.net.au/Ci/Cda/Extensions/3.0";
        private const string _splNs = "http://ns.electronichealth.net.au/xsp/xsd/SignedPayload/2010";
        private const string _dsigNs = "http://www.w3.org/2000/09/xmldsig#";
        private const string _esigNs = "http://ns.electronichealth.net.au/cdaPackage/xsd/eSignature/2012";
        private const string _soapA = "http://www.w3.org/2005/08/addressing";
        private const string _soapE = "http://www.w3.org/2003/05/soap-envelope";
        private const string _cce = "http://ns.electronichealth.net.au/pcehr/xsd/common/CommonCoreElements/1.0";
        private const string _xds = "urn:ihe:iti:xds-b:2007";
        private const string _lcm = "urn:oasis:names:tc:ebxml-regrep:xsd:lcm:3.0";
        private const string _rim = "urn:oasis:names:tc:ebxml-regrep:xsd:rim:3.0";
        private const string _xop = "http://www.w3.org/2004/08/xop/include";
        private const string _ns6 = "http://ns.electronichealth.net.au/pcehr/xsd/common/CanonicalModel/1.0";
        private const string _ns2 = "http://ns.electronichealth.net.au/pcehr/xsd/common/intCommonCoreElements/1.0";

        /// <summary>
        /// These are custom DateTime patterns in which 0 is not a specifier but a literal. So
        /// yyyy0000 takes a four-digit year followed by four zeros, and yyyyMM00 a year and month
        /// followed by two zeros, which lets year-only and month-only precision be written.
        /// </summary>
        private static readonly string[] _dateStyles = new string[] { "yyyy0000", "yyyyMM00", "yyyyMMdd" };
        /// <summary>
        /// Repeats the date patterns, then adds a full time to the second, a variant with the K
        /// time-zone specifier (the % marks K as one custom specifier), and one with a single
        /// fraction-of-second digit via .f.
        /// </summary>
        private static readonly string[] _datetimeStyles = new string[] { "yyyy0000", "yyyyMM00", "yyyyMMdd", "yyyyMMddHHmmss", "yyyyMMddHHmmss%K", "yyyyMMddHHmmss.f%K" };

        /// <summary>
        /// Keyed by top-level media type, with the subtype codes allowed for each; the default
        /// string comparer makes keys case-sensitive. Later static fields read this one, so it has
        /// to stay above them in this file.
        /// </summary>
        private static readonly Dictionary<string, List<string>> _pcehrRestrictedMediaTypes = new Dictionary<string, List<string>>
        {
            {
                "text", new List<string> { MediaTypeSubCode.PlainText }
            },
            {
                "image", new List<string> { MediaTypeSubCode.Gif, MediaTypeSubCode.Jpeg, MediaTypeSubCode.Png, MediaTypeSubCode.Svg }
            },
            {
                "application", new List<string> { MediaTypeSubCode.FHIR, MediaTypeSubCode.Json, MediaTypeSubCode.Pdf, MediaTypeSubCode.XJS, MediaTypeSubCode.Xml, MediaTypeSubCode.Zip }
            },
            {
                "video", new List<string> { MediaTypeSubCode.MP4 }
            }
        };

        /// <summary>
        /// Flattens every subtype code and keeps the text between the first and second dot, so a
        /// code of the form a.b gives b. A code with no dot makes the index fail and the type
        /// initialiser throw.
        /// </summary>
        public static readonly List<string> PcehrRestrictedMediaTypeFileExtensions = _pcehrRestrictedMediaTypes.Values.SelectMany(x => x).Select(x => x.Split('.')[1]).ToList();

        /// <summary>
        /// Union compares key-value pairs by key and by list reference, and every list here is a
        /// separate instance, so no pair is dropped. GroupBy then joins the pairs sharing a key,
        /// and Distinct drops repeated codes: a key present in both tables with two and three
        /// codes, one of them shared, ends with four. Keys merge only where the TypeSubType values
        /// equal the literal keys above exactly.
        /// </summary>
        private static readonly Dictionary<string, List<string>> _unRestrictedMediaTypes = _pcehrRestrictedMediaTypes.Union(
            new Dictionary<string, List<string>>
            {
                {
                    TypeSubType.Application, new List<string>
                    {
                        MediaTypeSubCode.Dicom,
                        MediaTypeSubCode.Doc,
                        MediaTypeSubCode.Docx,
                        MediaTypeSubCode.EThpmpprescription,
                        MediaTypeSubCode.EThpmpdispenserecord,
                        MediaTypeSubCode.FHIR,
                        MediaTypeSubCode.H7,
                        MediaTypeSubCode.Hl7,
                        MediaTypeSubCode.MicrosoftAccess,
                        MediaTypeSubCode.MsWord,
                        MediaTypeSubCode.MultipartCda,
                        MediaTypeSubCode.OctetStream,
                        MediaTypeSubCode.Ppa,
                        MediaTypeSubCode.RTF,
                        MediaTypeSubCode.Overnight,
                        MediaTypeSubCode.Hl7Cda,
                    }
                },
                {
                    TypeSubType.Image, new List<string>
                    {
                        MediaTypeSubCode.DICOM,
                        MediaTypeSubCode.Gif,
                        MediaTypeSubCode.Jpeg,
                        MediaTypeSubCode.Png,
                        MediaTypeSubCode.Svg,
                        MediaTypeSubCode.Tiff,
                    }
                },
                {
                    TypeSubType.Text, new List<string>
                    {
                        MediaTypeSubCode.PlainText
                    }
                },
                {
                    TypeSubType.Video, new List<string>
                    {
                        MediaTypeSubCode.MP4,
                        MediaTypeSubCode.MPeg,
                    }
                }
            }
        ).GroupBy(
            pair => pair.Key
        ).ToDictionary(
            group => group.Key,
            group => group.SelectMany(pair => pair.Value).Distinct().ToList()
        );

        /// <summary>
        /// Holds one application subtype, which also appears in the restricted table.
        /// </summary>
        private static readonly Dictionary<string, List<string>> _executableMediaTypes = new Dictionary<string, List<string>>
        {
            {
                "application", new List<string> { MediaTypeSubCode.XJS }
            }
        };

        public static string Hl7Ns
        {
            get { return _hl7Ns; }
        }

        /// <summary>
        /// The braced form lets a caller prepend it to a local name, making the {namespace}local
        /// expanded-name string that LINQ to XML parses.
        /// </summary>
        public static string HL7NS
        {
            get { return "{" + _hl7Ns + "}"; }
        }

        /// <summary>
        /// Braced like HL7NS, so it can be joined with a local name to form an expanded name.
        /// </summary>
        public static string XSINS
        {
            get { return "{" + _xsi + "}"; }
        }

        public static string ExtNs
        {
            get { return _extNs; }
        }

        public static string SplNs
        {
            get { return _splNs; }
        }

        public static string DSigNs
        {
            get { return _dsigNs; }
        }

        public static string ESigNs
        {
            get { return _esigNs; }
        }

        public static string soapAddress
        {
            get { return _soapA; }
        }

        public static string soapEnvelope
        {
            get { return _soapE; }
        }

        public static string pcehrCce
        {
            get { return _cce; }
        }

        public static string xmlSchema
        {
            get { return _xsd; }
        }

        public static string iheXds
        {
            get { return _xds; }
        }

        public static string iheLcm
        {
            get { return _lcm; }
        }

        public static string iheRim
        {
            get { return _rim; }
        }

        public static string iheXop
        {
            get { return _xop; }
        }

        public static string ns6Ns
        {
            get { return _ns6; }
        }

        public static string ns2Ns
        {
            get { return _ns2; }
        }

        /// <summary>
        /// Returns the shared array itself, so any element a caller overwrites changes the patterns
        /// for every later caller.
        /// </summary>
        public static string[] DateStyles
        {
            get { return _dateStyles; }
        }

        public static string[] DateTimeStyles
        {
            get { return _datetimeStyles; }
        }

        /// <summary>
        /// Returns the shared dictionary. Changes made through it do not reach
        /// PcehrRestrictedMediaTypeFileExtensions or the unrestricted table, which were built from
        /// it once.
        /// </summary>
        public static Dictionary<string, List<string>> PcehrRestrictedMediaTypes
        {
            get { return _pcehrRestrictedMediaTypes; }
        }

        /// <summary>
        /// Its lists are new ones built by ToList rather than the restricted table's lists, so
        /// changing one table leaves the other as it was.
        /// </summary>
        public static Dictionary<string, List<string>> UnRestrictedMediaTypes
        {
            get { return _unRestrictedMediaTypes; }
        }

        /// <summary>
        /// Returns the shared instance, like the other table getters.
        /// </summary>
        public static Dictionary<string, List<string>> ExecutableMediaTypes
        {
            get { return _executableMediaTypes; }
        }
    }
}
