using System;
using System.Collections.Generic;
using System.Linq;

namespace JalneLia.Models
{
    /// <summary>
    /// Prerequisites of a package, stored as the JSON Value of the node properties
    /// "PrerequisiteRequired"/"PrerequisiteOptional" (Type = JalneLia.Models.PreReqList):
    /// { "Files": [ { "Name": "Runtime", "Version": "[1.0,2.0)", "Conditions": [ { "Installed": true } ] } ] }.
    /// </summary>
    public class PreReqList
    {
        public List<PreReqFile> Files { get; set; } = new List<PreReqFile>();
    }

    /// <summary>
    /// One prerequisite: packages whose identity starts with Name, in the version range Version.
    /// </summary>
    public class PreReqFile
    {
        public string Name { get; set; }

        public string Version { get; set; }

        public List<PreReqCondition> Conditions { get; set; }

        /// <summary>
        /// The packages that can fulfil this prerequisite: those with a download, whose identity
        /// starts with Name, of products whose name Name starts with.
        /// </summary>
        public List<AppPackage> ToValidAppPackages(IList<ProductRemote> i_AvailableProducts)
        {
            return i_AvailableProducts
                .Where(i_X => i_X.Name.IsNotNullOrEmpty() && Name.StartsWith(i_X.Name, StringComparison.InvariantCultureIgnoreCase))
                .SelectMany(i_X => i_X.Packages)
                .Where(i_X => i_X.DownloadInfo != null && i_X.Identity != null && i_X.Identity.StartsWith(Name, StringComparison.InvariantCultureIgnoreCase))
                .Distinct()
                .ToList();
        }
    }

    public enum PreReqOperator
    {
        And,
        Or
    }

    public enum PreReqEquality
    {
        Equal,
        NotEqual
    }

    /// <summary>
    /// A condition under which a prerequisite applies (prerequisite installed or not, UI language).
    /// </summary>
    public class PreReqCondition
    {
        public bool? Installed { get; set; }

        public string CurrentCulture { get; set; }

        public PreReqOperator Operator { get; set; }

        public PreReqEquality Equality { get; set; }

        /// <summary>
        /// Folds the predicate's result (negated for NotEqual) into i_Current with Operator.
        /// </summary>
        public bool Test(bool i_Current, Func<bool> i_Predicate)
        {
            var result = i_Predicate() == (Equality == PreReqEquality.Equal);
            return Operator == PreReqOperator.Or ? i_Current || result : i_Current && result;
        }
    }
}
