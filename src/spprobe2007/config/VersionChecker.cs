/*
 * Tells whether the local SharePoint farm reports build major version 12. It returns false when
 * the version differs, and also when reading it throws, after printing the error message.
 */
using System;
using Microsoft.SharePoint.Administration;

namespace config
{
    class VersionChecker
    {
        // SharePoint Version 
        public static bool IsSP2007()
        {
            try
            {
                if (SPFarm.Local.BuildVersion.Major.ToString() == "12")
                    {
                        return true;
                    }
                else
                    {
                        return false;
                    }
            }
            catch (Exception ex)
            {
                Console.WriteLine("\n Exception in getting sharepoint version : " + ex.Message);
            }
            return false;
        }
    }
}
