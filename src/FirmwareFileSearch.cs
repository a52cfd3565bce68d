/*
 * Finds firmware files for each device type in the "firmware" folder next to the program. It reads
 * each file's version from its name, picks the newest file per type for updating, and compares a
 * device's version against that file. The calls have a fixed order. FindFirmwareAllTypes builds
 * the list, MarkMostRecentFirmwareForUpdate sets UseForUpdate on one file per type, and only then
 * can GetFirmwareInfoForUpdate and CheckFirmwareStatus find a file. Versions are always handled as
 * three integers, major.mid.minor, compared numerically.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Text.RegularExpressions;
using System.Reflection;

namespace ZenroTix
{
    public class FirmwareFileSearch
    {
        /// <summary>
        /// Holds a three-part version whose parts default to 0.
        /// </summary>
        public class VersionInfo
        {
            public int major;
            public int mid;
            public int minor;
            public void FromString(string FirmwareVersion)
            {
                this.major = 0;
                this.mid = 0;
                this.minor = 0;
                // Takes the first dotted triple found anywhere in the text. With no match the
                // parts stay 0, so "1.2" or "" becomes 0.0.0.
                string strReg = @"(?<maj>\d+)\.(?<mi>\d+)\.(?<min>\d+)";
                Match result = System.Text.RegularExpressions.Regex.Match(FirmwareVersion, strReg);
                if (result.Groups.Count == 4)
                {
                    int.TryParse(result.Groups["maj"].Value, out this.major);
                    int.TryParse(result.Groups["mi"].Value, out this.mid);
                    int.TryParse(result.Groups["min"].Value, out this.minor);
                }
            }
            public override string ToString()
            {
                return string.Format("{0}.{1}.{2}", this.major, this.mid, this.minor);
            }
            
            /// <summary>
            /// True when obj is strictly newer. Parts are compared from major to minor: this 1.2.9
            /// against obj 1.3.0 gives true, against 1.2.9 false, and against 1.0.12 false.
            /// </summary>
            public bool NeedUpdate(VersionInfo obj)
            {
                if (obj.major > major)
                {
                    return true;
                }
                else if (obj.major < major)
                {
                    return false;
                }
                else if ((obj.major == major) && (obj.mid > mid))
                {
                    return true;
                 }
                else if ((obj.major == major) && (obj.mid < mid))
                {
                    return false;
                }
                else if ((obj.major == major) && (obj.mid == mid) && (obj.minor > minor))
                {
                    return true;
                }
                else
                {
                    return false;
                }

            }

            /// <summary>
            /// Compares all three parts and is an overload, not an override of object.Equals.
            /// </summary>
            public bool Equals(VersionInfo obj)
            {
                if (ReferenceEquals(null, obj)) return false;
                if (ReferenceEquals(this, obj)) return true;
                return obj.major == this.major && obj.minor == this.minor && obj.mid == this.mid;
            }
            /// <summary>
            /// Uses mid and minor only, so versions that are equal under Equals always get the same
            /// hash.
            /// </summary>
            public override int GetHashCode()
            {
                unchecked
                {
                    return (this.mid*397) ^ this.minor.GetHashCode();
                }
            }
        }



        /// <summary>
        /// UseForUpdate marks the one file chosen for updating. MostRecentVersion is set with it
        /// but never reset in this class.
        /// </summary>
        public class FirmwareInfo
        {
            public string firmwarename = string.Empty;
            public DeviceTypes deviceType;
            public VersionInfo versionInfo = new VersionInfo();
            public bool UseForUpdate;
            public bool MostRecentVersion;
        }

        public class FirmwareInfoDeviceType
        {
            public DeviceTypes deviceType;
            public FirmwareInfo[] firmwares;
        }

        /// <summary>
        /// Returns one entry per DeviceTypes value in enum order. Its firmwares list is null when
        /// the folder or matching files are missing, and always null for dtIGS.
        /// </summary>
        public static FirmwareInfoDeviceType[] FindFirmwareAllTypes()
        {
            int nAllFirmwares = Enum.GetValues(typeof(DeviceTypes)).Length;
            FirmwareInfoDeviceType[] retVal = new FirmwareInfoDeviceType[nAllFirmwares];
            int i = 0;
            foreach (DeviceTypes type in Enum.GetValues(typeof(DeviceTypes)))
            {
                retVal[i] = new FirmwareInfoDeviceType();
                retVal[i].deviceType = type;
                retVal[i].firmwares = FindFirmware(type);
                i++;
            }
            return retVal;
        }

        public static FirmwareInfo[] FindFirmware(DeviceTypes devType)
        {
            string strPath = Assembly.GetExecutingAssembly().Location;
            strPath = Path.GetDirectoryName(strPath);
            strPath = Path.Combine(strPath, "firmware");
            if (Directory.Exists(strPath))
            {
                StringBuilder strFilter = new StringBuilder();
                // The search filter is "<OEM name>_<type name>*", with both parts taken from
                // resources.
                strFilter.Append(ResourcenLoader.GetString("OEM_CompanyName_Firmware")); 
                strFilter.Append("_");
                switch (devType)
                {
                    case DeviceTypes.dtTGS:
                        strFilter.Append(ResourcenLoader.GetString("deviceType_Firmware_TGS")); 
                        break;
                    // This type has no firmware files and returns null.
                    case DeviceTypes.dtIGS:
                        return null;
                    case DeviceTypes.dtIPS:
                        strFilter.Append(ResourcenLoader.GetString("deviceType_Firmware_IPS")); 
                        break;
                    case DeviceTypes.dtIPR:
                        strFilter.Append(ResourcenLoader.GetString("deviceType_Firmware_IPR")); 
                        break;
                }
                string strDeviceTypeStringUnderscore = strFilter.ToString();
                strFilter.Append("*");
                string[] filePaths = Directory.GetFiles(strPath, strFilter.ToString());
                int nfilesFound = 0;
                // Prepare Regex expression
                strDeviceTypeStringUnderscore = strDeviceTypeStringUnderscore.Replace(".", "\\.");
                strDeviceTypeStringUnderscore += @"_V(\d+\.\d+\.?\d*)_app\.bin";
                foreach (string item in filePaths)
                {
                    if (Regex.IsMatch(Path.GetFileName(item), strDeviceTypeStringUnderscore, RegexOptions.IgnoreCase))
                    {
                        nfilesFound++;
                    }
                }
                // The first pass counts matches so the array gets its exact size. The second pass
                // fills it in the same order.
                if (nfilesFound > 0)
                {
                    FirmwareInfo[] foundFirmwares = new FirmwareInfo[nfilesFound];
                    int i=0;
                    foreach (string item in filePaths)
                    {
                        if (Regex.IsMatch(Path.GetFileName(item), strDeviceTypeStringUnderscore, RegexOptions.IgnoreCase))
                        {
                            foundFirmwares[i] = ParseFile(item);
                            foundFirmwares[i].deviceType = devType;
                            i++;
                        }
                    }
                    return foundFirmwares;
                }
            }
            return null;
        }

        /// <summary>
        /// Example: "…\X_TGS_V1.2.3_app.bin". Cutting at the last "_" gives "…X_TGS_V1.2.3".
        /// Keeping the text after the next "_" gives "V1.2.3". Dropping leading non-digits gives
        /// "1.2.3". The name must contain at least two underscores.
        /// </summary>
        private static FirmwareInfo ParseFile(string Filename)
        {
            FirmwareInfo firmwareInfo = new FirmwareInfo();
            firmwareInfo.firmwarename = Filename;
            int nIdx = Filename.LastIndexOf("_");
            Filename = Filename.Remove(nIdx); //Remove Extension
            nIdx = Filename.LastIndexOf("_");
            Filename = Filename.Remove(0, nIdx + 1); // Remove everything else in front

            while ((Filename.Length > 0) && !char.IsDigit(Filename[0]))
            {
                Filename = Filename.Remove(0, 1);
            }
            firmwareInfo.versionInfo.FromString(Filename);
            return firmwareInfo;
        }

        /// <summary>
        /// Returns a resource text naming the status. An empty device version means an update is
        /// needed. Matching the chosen file gives "equal", an older device needs an update, and a
        /// newer device gives "downgrade". A version that cannot be parsed counts as 0.0.0.
        /// </summary>
        public static string CheckFirmwareStatus(FirmwareInfoDeviceType[] firmwares, DeviceTypes type, string firmwareversion)
        {
            if (type == DeviceTypes.dtIGS)
            {
                return ResourcenLoader.GetString("Firmware_no_file");
            }
            // This is null unless MarkMostRecentFirmwareForUpdate has run, which leads to the "no
            // file" text.
            FirmwareFileSearch.FirmwareInfo UpdateFile = GetFirmwareInfoForUpdate(type, firmwares);
            if (UpdateFile != null)
            {
                VersionInfo vInfo = new VersionInfo();
                vInfo.FromString(firmwareversion);
                if (firmwareversion.Length == 0)
                {
                    return ResourcenLoader.GetString("Firmware_need_update");
                }
                else if (vInfo.Equals(UpdateFile.versionInfo))
                {
                    return ResourcenLoader.GetString("Firmware_equal");
                }
                else if (vInfo.NeedUpdate(UpdateFile.versionInfo))
                {
                    return ResourcenLoader.GetString("Firmware_need_update");
                }
                else
                {
                    return ResourcenLoader.GetString("Firmware_downgrade");
                }
            }
            else
            {
                return ResourcenLoader.GetString("Firmware_no_file");
            }
        }

        /// <summary>
        /// Returns the first file flagged UseForUpdate for the type, or null.
        /// </summary>
        public static FirmwareInfo GetFirmwareInfoForUpdate(DeviceTypes deviceType, FirmwareInfoDeviceType[] firmwares)
        {
            foreach (FirmwareInfoDeviceType item in firmwares)
            {
                if ((item.deviceType==deviceType) && (item.firmwares!=null))
                {
                    foreach (FirmwareInfo itemInfo in item.firmwares)
                    {
                        if (itemInfo.UseForUpdate)
                        {
                            return itemInfo;
                        }
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// For each type, clears UseForUpdate and then flags the newest file. Versions 1.2.0,
        /// 1.10.0 and 1.9.5 pick 1.10.0. With equal versions the earliest file wins, because
        /// NeedUpdate is strict.
        /// </summary>
        public static void MarkMostRecentFirmwareForUpdate(ref FirmwareInfoDeviceType[] firmwares)
        {
            foreach (FirmwareInfoDeviceType item in firmwares)
            {
                int nFirmwares = -1;
                FirmwareInfo mostRecentFirmware = new FirmwareInfo();
                if (item.firmwares != null)
                {
                    foreach (FirmwareInfo itemInfo in item.firmwares)
                    {
                            nFirmwares++;
                            itemInfo.UseForUpdate = false;
                        
                            
                            // The counter starts at -1, so the first file seeds the comparison. An
                            // empty list leaves it at -1 and flags nothing.
                            if (nFirmwares == 0)
                            {
                                mostRecentFirmware = itemInfo;
                                continue;
                            }
                            if (mostRecentFirmware.versionInfo.NeedUpdate(itemInfo.versionInfo))
                            {
                                mostRecentFirmware = itemInfo;
                            }
                    }

                    if (nFirmwares >= 0)
                    {
                        mostRecentFirmware.UseForUpdate = true;
                        mostRecentFirmware.MostRecentVersion = true;
                    }
                }
            }

        }
    }
}
