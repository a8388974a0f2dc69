/*
 * Holds a release's version numbers and compares them with a dotted version string to tell whether
 * this release is newer.
 */
using System;

namespace ZENRIREN.XRest.Models
{

    public class XRelease
    {
        public int ReleaseKey { get; set; }
        
        public int PrimaryNumber { get; set; }
        
        public int SecondaryNumber { get; set; }
        
        public int? OptionalNumber { get; set; }

        public bool IsCurrentlyLive { get; set; }

        public bool Published { get; set; }
        public int TypeKey { get; set; }
        
        public DateTime Date { get; set; }


        public bool IsNewerVersionAvailable(string versionToCheck)
        {
            // These defaults stay for missing or unparsable parts: "2" reads as 2.0.0, and an
            // empty or null string reads as 1.0.0. A failed parse ends the loop, so "2.x.5" reads
            // as 2.0.0.
            int major = 1;
            int minor = 0;
            int patch = 0;
            try
            {
                var data = versionToCheck.Split('.');

                if (data != null)
                {
                    // Parts after the third are ignored.
                    for (var p = 0; p < data.Length; p++)
                    {
                        if (p == 0) { major = int.Parse(data[p]); }
                        else if (p == 1) { minor = int.Parse(data[p]); }
                        else if (p == 2) { patch = int.Parse(data[p]); }
                    }
                }
            }
            catch (Exception)
            {
                //silent catch... 
            }

            // Each part is weighted 100 times the next, so 1.2.3 gives 1020300, and a missing
            // optional number counts as 0.
            var OnlineVal = PrimaryNumber*1000000 + SecondaryNumber*10000 + ((OptionalNumber ?? 0)*100);
            var AppVal = major*1000000 + minor*10000 + patch*100;

            // Strictly greater, so an equal version returns false.
            return OnlineVal > AppVal;
        }

    }
}
