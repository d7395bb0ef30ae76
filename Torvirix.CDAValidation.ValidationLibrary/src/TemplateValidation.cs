/*
 * Checks that a chosen folder is the root of a template package. Validate first requires
 * TEMPLATE\VALDN, TEMPLATE\VALDN\templates and TEMPLATE\DEFN under it, then a ccd-<level>.sch rule
 * file for the requested conformance level. It stops at the first failed check and puts the
 * message in Result.
 */
using System.IO;
using Torvirix.CDAValidation.Entity;

namespace Torvirix.CDAValidation.ValidationLibrary
{
    public class TemplateValidation
    {

        private readonly Result _result;
        private readonly string _templateLocation;

        public TemplateValidation(string templateLocation)
        {
            _result = new Result();
            _templateLocation = templateLocation;
        }

        public Result Result => _result;

        /// <summary>
        /// ResultString is set only on failure, and a true return leaves Result untouched. Because
        /// the structure check runs first, a missing folder never reports a conformance error.
        /// </summary>
        public bool Validate(string conformanceLevel)
        {
            if (!ValidateDirectoryStructure(_templateLocation))
            {
                _result.ResultString = "Error: Directory structure is invalid. You must select the root folder of a TEMPLATE PACKAGE (not the folder called TEMPLATE).";
                return false;
            }

            if (!CcdExists(_templateLocation, conformanceLevel))
            {
                _result.ResultString = "Error: Template directory does not support the selected conformance level.";
                return false;
            }

            return true;
        }

        private bool ValidateDirectoryStructure(string runpath)
        {
            if (!Directory.Exists(runpath + "\\TEMPLATE\\VALDN"))
            {
                return false;
            }

            if (!Directory.Exists(runpath + "\\TEMPLATE\\VALDN\\templates"))
            {
                return false;
            }

            if (!Directory.Exists(runpath + "\\TEMPLATE\\DEFN"))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// The level goes into the file name as given, so level L1 needs TEMPLATE\VALDN\ccd-L1.sch.
        /// </summary>
        private bool CcdExists(string runpath, string conformanceLevel)
        {
            return File.Exists(runpath + "\\TEMPLATE\\VALDN\\ccd-" + conformanceLevel + ".sch");
        }

    }
}
