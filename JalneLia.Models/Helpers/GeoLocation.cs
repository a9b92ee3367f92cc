using System;
using System.Globalization;
using System.Linq;

namespace JalneLia.Models.Helpers
{
    /// <summary>
    /// The continent of the machine's region, for the {Culture.Continent} token of download URLs
    /// (each continent has its own download location). A region that is not listed, such as the
    /// invariant one, counts as North America.
    /// </summary>
    public class GeoLocation
    {
        private static readonly (string Continent, string Regions)[] _continents =
        {
            ("Europe", "AD AL AT AX BA BE BG BY CH CY CZ DE DK EE ES FI FO FR GB GG GI GR HR HU IE IM IS IT JE LI LT LU LV MC MD ME MK MT NL NO PL PT RO RS RU SE SI SK SM UA VA XK"),
            ("Asia", "AE AF AM AZ BD BH BN BT CN GE HK ID IL IN IQ IR JO JP KG KH KP KR KW KZ LA LB LK MM MN MO MV MY NP OM PH PK PS QA SA SG SY TH TJ TL TM TR TW UZ VN YE"),
            ("Africa", "AO BF BI BJ BW CD CF CG CI CM CV DJ DZ EG EH ER ET GA GH GM GN GQ GW KE KM LR LS LY MA MG ML MR MU MW MZ NA NE NG RE RW SC SD SL SN SO SS ST SZ TD TG TN TZ UG YT ZA ZM ZW"),
            ("SouthAmerica", "AR BO BR CL CO EC FK GF GY PE PY SR UY VE"),
            ("Oceania", "AS AU CK FJ FM GU KI MH MP NC NF NR NU NZ PF PG PN PW SB TK TO TV VU WF WS"),
            ("NorthAmerica", "AG AI AW BB BL BM BQ BS BZ CA CR CU CW DM DO GD GL GP GT HN HT JM KN KY LC MF MQ MS MX NI PA PM PR SV SX TC TT US VC VG VI")
        };

        public static GeoLocation Current => new GeoLocation(RegionInfo.CurrentRegion.TwoLetterISORegionName);

        public GeoLocation(string i_RegionCode)
        {
            Continent = _continents.FirstOrDefault(i_Entry => i_Entry.Regions.Split(' ')
                                                                      .Contains(i_RegionCode, StringComparer.OrdinalIgnoreCase))
                                    .Continent ?? "NorthAmerica";
        }

        public string Continent { get; }
    }
}
