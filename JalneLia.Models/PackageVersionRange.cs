/*
 * Describes a version interval and picks packages by it. Each bound is optional and can be
 * inclusive or exclusive. Satisfies tests one version against both bounds. IsBetter uses Satisfies
 * to decide whether a candidate should replace the current pick. FindBestMatch walks a
 * package-to-version map, keeping the best candidate so far and favoring either the highest or the
 * lowest in-range version.
 */
using System;
using System.Collections.Generic;

namespace JalneLia.Models
{
   public class PackageVersionRange
   {
      public Version MinVersion { get; set; }

      public bool IncludeMinVersion { get; set; }

      public Version MaxVersion { get; set; }

      public bool IncludeMaxVersion { get; set; }

      /// <summary>
      /// A null bound means that side is open, so a range with both bounds null accepts every
      /// version.
      /// </summary>
      public bool HasLowerBound => MinVersion != null;
      public bool HasUpperBound => MaxVersion != null;
      public bool HasLowerAndUpperBounds => HasLowerBound && HasUpperBound;
      public bool IsMinInclusive => HasLowerBound && IncludeMinVersion;
      public bool IsMaxInclusive => HasUpperBound && IncludeMaxVersion;

      public PackageVersionRange(Version i_MinVersion, bool i_IncludeMinVersion, Version i_MaxVersion, bool i_IncludeMaxVersion)
      {
         MinVersion = i_MinVersion;
         IncludeMinVersion = i_IncludeMinVersion;
         MaxVersion = i_MaxVersion;
         IncludeMaxVersion = i_IncludeMaxVersion;
      }

      public AppPackage FindBestMatch(Dictionary<AppPackage, Version> i_Versions, bool i_FavorHighest = true)
      {
         AppPackage l_AppPackage = null;
         Version l_Version = null;

         if (i_Versions != null)
         {
            // Comparisons are strict, so among equal versions the first entry the dictionary
            // yields wins. With a null map or no in-range entry the result is null.
            foreach (var l_Entry in i_Versions)
            {
               if (IsBetter(l_Version, l_Entry.Value, i_FavorHighest))
               {
                  l_AppPackage = l_Entry.Key;
                  l_Version = l_Entry.Value;
               }
            }
         }

         return l_AppPackage;
      }

      public bool IsBetter(Version i_Current, Version i_Considering, bool i_FavorHigher)
      {
         // Passing the same instance twice, including both null, is never an improvement.
         if (ReferenceEquals(i_Current, i_Considering)) return false;
         if (i_Considering == null) return false;
         if (Satisfies(i_Considering) == false) return false;
         if (i_Current == null) return true;

         return i_FavorHigher ? i_Current < i_Considering : i_Current > i_Considering;
      }

      public bool Satisfies(Version i_Version)
      {
         if (i_Version == null)
         {
            throw new ArgumentNullException(nameof(i_Version));
         }
          
         var l_InRange = true;
         if (HasLowerBound)
         {
            // Example: with min 1.0 inclusive and max 2.0 exclusive, 1.0 and 1.9 pass but 2.0
            // fails. IncludeMinVersion has no effect while MinVersion is null.
            l_InRange &= IsMinInclusive ? i_Version >= MinVersion : i_Version > MinVersion;
         }

         if (HasUpperBound)
         {
            l_InRange &= IsMaxInclusive ? i_Version <= MaxVersion : i_Version < MaxVersion;
         }

         return l_InRange;
      }
   }
}
