/*
 * String extension methods for firmware version text. ExtractFirmwareVersion finds the single
 * version number in a string such as a file name and pads it to four dot-separated parts.
 * CompareFirmwareVersion and VersionAtLeast both normalise their input through it, then compare
 * numerically part by part.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace Talrato.Fms.Data.Utils
{
    public static class SccUtils
    {

        public static Result<string> ExtractFirmwareVersion(this string input)
        {
            Result<string> result = new Result<string>();
            result.ReturnObject = "";
            try
            {
                bool patchSupplied = true;
                bool buildSupplied = true;

                // Define the regular expression pattern to match the desired string
                string pattern = @"(\d+[\\\.]\d+[\\\.]\d+[\\\.][a-zA-Z0-9]+)";
                Regex regex = new Regex(pattern);
                MatchCollection matches = regex.Matches(input);
                if (matches.Count != 1)
                {
                    pattern = @"(\d+[\\\.]\d+[\\\.]\d+)";
                    regex = new Regex(pattern);
                    matches = regex.Matches(input);
                    if (matches.Count != 1)
                    {
                        pattern = @"(\d+[\\\.]\d+)";
                        regex = new Regex(pattern);
                        matches = regex.Matches(input);
                        if (matches.Count != 1)
                        {
                            result.MessageList.Add("Firmware file name must contain the version information (Major.Minor.Patch.Build) or (Major.Minor.Patch) or (Major.Minor)");
                            // Success stays false and ReturnObject stays empty. The comparison
                            // methods treat an empty ReturnObject as no version.
                            return result;
                        }
                        patchSupplied = false;
                        buildSupplied = false;
                    }
                    patchSupplied = false;
                }
                string extractedPattern = matches[0].Value;
                if (!buildSupplied)
                    extractedPattern += ".0";
                if (!patchSupplied)
                    extractedPattern += ".0";
                result.ReturnObject = extractedPattern;
                result.Success = true;
                return result;
            }
            catch (Exception ex)
            {
                // Handle any exceptions that may occur during parsing or regular expression matching
                result.MessageList.Add("An exception occured while trying to extract firmware version from "+input+": "+ ((ex.InnerException == null) ? ex.Message : ex.InnerException.Message));
            }
            return result;
        }

        /// <summary>
        /// A version that cannot be extracted sorts below any version that can, and two such
        /// versions are equal. Major, minor and patch compare as integers, so "1.10.0" ranks above
        /// "1.9.0". A numeric part beyond int range makes int.Parse throw an OverflowException,
        /// which this method does not catch.
        /// </summary>
        public static int CompareFirmwareVersion(this string v1, string v2)
        {
            string testString = ExtractFirmwareVersion(v1).ReturnObject;
            string baseString = ExtractFirmwareVersion(v2).ReturnObject;

            if (string.IsNullOrEmpty(testString) && string.IsNullOrEmpty(baseString))
                return 0;
            if (string.IsNullOrEmpty(testString) && !string.IsNullOrEmpty(baseString))
                return -1;
            if (!string.IsNullOrEmpty(testString) && string.IsNullOrEmpty(baseString))
                return 1;

            // Splitting on both separators yields exactly four parts, because the extracted value
            // is always padded to Major.Minor.Patch.Build and the build part contains no
            // separator.
            List<string> testList = testString.Split('.', '\\').ToList();
            List<string> baseList = baseString.Split('.', '\\').ToList();
            int testMajor = int.Parse(testList[0]);
            int testMinor = int.Parse(testList[1]);
            int testPatch = int.Parse(testList[2]);
            string testBuild = testList[3];
            int baseMajor = int.Parse(baseList[0]);
            int baseMinor = int.Parse(baseList[1]);
            int basePatch = int.Parse(baseList[2]);
            string baseBuild = baseList[3];

            if (testMajor < baseMajor)
                return -1;
            if (testMajor > baseMajor)
                return 1;
            if (testMinor < baseMinor)
                return -1;
            if (testMinor > baseMinor)
                return 1;
            if (testPatch < basePatch)
                return -1;
            if (testPatch > basePatch)
                return 1;

            // Builds compare as integers only when both parse. Otherwise the culture-sensitive
            // string CompareTo decides, and it can return any negative or positive number rather
            // than just -1 or 1.
            if (int.TryParse(testBuild, out int testBuildNum) && int.TryParse(baseBuild, out int baseBuildNum))
            {
                if (testBuildNum < baseBuildNum)
                    return -1;
                if (testBuildNum > baseBuildNum)
                    return 1;
                return 0;
            }
            else
            {
                return testBuild.CompareTo(baseBuild);
            }
        }

        public static bool VersionAtLeast(this string strFirmwareVersion, params int[] target)
        {
            try
            {
                string formatedString = ExtractFirmwareVersion(strFirmwareVersion).ReturnObject;
                if (String.IsNullOrEmpty(formatedString))
                    return false;
                var parts = formatedString.Split('.', '\\');
                int major = int.Parse(parts[0]);
                int minor = int.Parse(parts[1]);
                int patch = int.Parse(parts[2]);
                if (major > target[0]) return true;
                if (major == target[0])
                {
                    if (minor > target[1]) return true;
                    if (minor == target[1] && patch >= target[2]) return true;
                }
                return false;  // Also catches if the fw version is invalid
            }
            catch (System.Exception e)
            {
                return false;  // Catches if the fw version is invalid
            }
        }
    }
}
