/*
 * Checks how version ranges are parsed and how PackageVersionRangeService judges a prerequisite
 * file, which is a name and a range, optionally with conditions. The service compares the
 * installed package and a list of available packages against the range to decide satisfaction and
 * to pick a package to require or recommend. Runtimes builds candidates named Runtime.<version>,
 * each with one download. The last test runs the static CalculateRequiredPrerequisiteState over
 * product lists and reads the flag it sets on the dependent package.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using JalneLia.Models;
using Xunit;

namespace JalneLia.Tests
{
    public class PrerequisiteTests
    {
        [Theory]
        [InlineData("[1.0,2.0)", "1.0", true)]
        [InlineData("[1.0,2.0)", "2.0", false)]
        [InlineData("(1.0,2.0]", "1.0", false)]
        [InlineData("(1.0,2.0]", "2.0", true)]
        [InlineData("1.5", "1.5", true)]
        [InlineData("1.5", "1.4.9", false)]
        [InlineData("[1.2]", "1.2", true)]
        [InlineData("[1.2]", "1.2.1", false)]
        [InlineData("(,2]", "0.1", true)]
        public void Parse_RangeSatisfiesAtItsBounds(string i_Range, string i_Version, bool i_Expected)
        {
            // Square brackets include a bound and parentheses exclude it. A bare version accepts
            // itself and rejects anything lower. [1.2] accepts only 1.2, and an empty lower bound
            // leaves the range open below.
            Assert.Equal(i_Expected, PackageVersionRangeFactory.Parse(i_Range).Satisfies(new Version(i_Version)));
        }

        /// <summary>
        /// Each case breaks one rule: empty input, an unclosed bracket, an exclusive single
        /// version, a lower bound above the upper, no bounds at all, and text that is not a
        /// version.
        /// </summary>
        [Theory]
        [InlineData("")]
        [InlineData("[1.0")]
        [InlineData("(1.0)")]
        [InlineData("[2.0,1.0]")]
        [InlineData("(,)")]
        [InlineData("abc")]
        public void Parse_RejectsInvalidRanges(string i_Range)
        {
            Assert.Throws<FormatException>(() => PackageVersionRangeFactory.Parse(i_Range));
        }

        private static List<AppPackage> Runtimes(params string[] i_Versions)
        {
            var packages = new List<AppPackage>();
            foreach (var version in i_Versions)
            {
                packages.Add(Build.Package(Build.Node("Runtime." + version, Build.Download(version))));
            }
            return packages;
        }

        /// <summary>
        /// Against [1.0,2.0] with runtimes 0.5 to 3.0, the required package is the lowest in range
        /// (1.0) and the recommended one the highest (2.0). An installed 1.5 satisfies the range
        /// and requires nothing; no install or 0.9 does not.
        /// </summary>
        [Theory]
        [InlineData(null, false, "1.0", "2.0")]
        [InlineData("0.9", false, "1.0", "2.0")]
        [InlineData("1.5", true, null, "2.0")]
        public void Service_RequiresLowestAndRecommendsHighestInRange(string i_Installed, bool i_Satisfied, string i_Required, string i_Recommended)
        {
            var installed = i_Installed == null ? null : Build.Package(Build.Node("Runtime.Installed"), i_Installed);

            var service = new PackageVersionRangeService(installed, Runtimes("0.5", "1.0", "1.5", "2.0", "3.0"), new PreReqFile { Name = "Runtime", Version = "[1.0,2.0]" });

            Assert.Equal(i_Satisfied, service.IsSatisfied);
            Assert.Equal(i_Required, service.RequiredPackage?.DownloadInfo.RemoteVersion);
            Assert.Equal(i_Recommended, service.RecommendedPackage?.DownloadInfo.RemoteVersion);
            Assert.False(service.VersionNotFound);
        }

        [Theory]
        [InlineData(true, PreReqEquality.Equal, PreReqOperator.And, true)]
        [InlineData(false, PreReqEquality.Equal, PreReqOperator.And, false)]
        [InlineData(true, PreReqEquality.NotEqual, PreReqOperator.And, false)]
        [InlineData(false, PreReqEquality.Equal, PreReqOperator.Or, true)]
        public void Service_ConditionsDecideWhetherThePrerequisiteApplies(bool i_CultureMatches, PreReqEquality i_Equality, PreReqOperator i_Operator, bool i_ConditionsMet)
        {
            // The culture condition is judged against this thread's UI culture. It is set to fr-FR
            // and restored in finally, because the thread goes on to run other tests.
            var previous = Thread.CurrentThread.CurrentUICulture;
            Thread.CurrentThread.CurrentUICulture = new CultureInfo("fr-FR");
            try
            {
                var file = new PreReqFile
                {
                    Name = "Runtime",
                    Version = "[1.0,2.0]",
                    Conditions = new List<PreReqCondition>
                    {
                        // The running value is true after this one, so an Or-condition keeps it true.
                        new PreReqCondition { Installed = true, Operator = PreReqOperator.And },
                        new PreReqCondition { CurrentCulture = i_CultureMatches ? "fr" : "de", Equality = i_Equality, Operator = i_Operator }
                    }
                };
                var installed = Build.Package(Build.Node("Runtime.Installed"), "0.9");

                var service = new PackageVersionRangeService(installed, Runtimes("1.0"), file);

                Assert.Equal(i_ConditionsMet, service.ConditionsMet);
                // 0.9 is out of range, so the prerequisite is unsatisfied exactly when it applies.
                Assert.Equal(!i_ConditionsMet, service.IsSatisfied);
            }
            finally
            {
                Thread.CurrentThread.CurrentUICulture = previous;
            }
        }

        [Fact]
        public void Service_MissingVersionInRangeIsNotFound()
        {
            // Only 3.0 is available, which lies outside [1.0,2.0], so no package can meet the
            // range.
            var service = new PackageVersionRangeService(null, Runtimes("3.0"), new PreReqFile { Name = "Runtime", Version = "[1.0,2.0]" });

            Assert.True(service.VersionNotFound);
        }

        private static ProductRemote Product(string i_Name, params AppPackage[] i_Packages)
        {
            var product = new ProductRemote { Name = i_Name };
            product.Packages.AddRange(i_Packages);
            return product;
        }

        [Theory]
        [InlineData(null, true)]
        [InlineData("1.0", true)]
        [InlineData("1.2", false)]
        public void CalculateRequiredPrerequisiteState_MarksUnsatisfiedPackages(string i_InstalledRuntime, bool i_NotSatisfied)
        {
            var app = Build.Package(Build.Node("App.Main", Build.Download("1.0")));
            // The runtime product offers Runtime.Core 1.5 together with the installed version from
            // the theory. Against [1.1,), no install or 1.0 leaves the app unsatisfied, while 1.2
            // satisfies it.
            var runtime = Product("Runtime", Build.Package(Build.Node("Runtime.Core", Build.Download("1.5")), i_InstalledRuntime));
            var files = new List<PreReqFile> { new PreReqFile { Name = "Runtime", Version = "[1.1,)" } };

            PackageVersionRangeService.CalculateRequiredPrerequisiteState(app, files, new List<ProductRemote> { runtime }, new List<ProductRemote> { runtime });

            Assert.Equal(i_NotSatisfied, app.IsNotSatisfied);
        }
    }
}
