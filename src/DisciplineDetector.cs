using System;
using System.Collections.Generic;
using System.Linq;

namespace Ralsalio.Plugin
{
    /// <summary>
    /// Analyzes layer naming patterns across discipline conventions to
    /// automatically detect the primary discipline of a DWG file.
    /// Supports AIA/NCS, ISO 13567, and custom naming patterns.
    /// </summary>
    public static class DisciplineDetector
    {
        // Discipline constants
        public const string Architecture = "Architecture";
        public const string Structural = "Structural";
        public const string Electrical = "Electrical";
        public const string Mechanical = "Mechanical";
        public const string Plumbing = "Plumbing";
        public const string Fire = "Fire";
        public const string Civil = "Civil";
        public const string Landscape = "Landscape";
        public const string Equipment = "Equipment";
        public const string General = "General";

        public static readonly string[] AllDisciplines = new[]
        {
            Architecture, Structural, Electrical, Mechanical,
            Plumbing, Fire, Civil, Landscape, Equipment, General
        };

        // AIA/NCS discipline prefixes (layer naming convention by first letter) and the ISO 13567
        // agent codes (AR, ST, ME, PL, EL, FP, CV, LS, GN, EQ)
        private static readonly Dictionary<string, string[]> AiaPrefixes = new(StringComparer.OrdinalIgnoreCase)
        {
            [Architecture] = ["A-", "AR-", "ARCH-", "MIM-"],
            [Structural]   = ["S-", "ST-", "STR-", "STRU-", "YAPI-"],
            [Electrical]   = ["E-", "EL-", "ELEC-", "ELK-"],
            [Mechanical]   = ["M-", "ME-", "MECH-", "MEK-", "HV-", "HVAC-"],
            [Plumbing]     = ["P-", "PL-", "PLB-", "PLMB-", "SIH-"],
            [Fire]         = ["F-", "FP-", "FIRE-", "YANG-"],
            [Civil]        = ["C-", "CV-", "CIV-", "CIVIL-"],
            [Landscape]    = ["L-", "LS-", "LAND-", "PEYZ-", "PEYZAJ-"],
            [Equipment]    = ["Q-", "EQ-", "EQPM-"],
            [General]      = ["G-", "GN-", "GEN-", "NOT-"]
        };

        // Keyword-based detection for unconventional naming
        // (expanded multi-language vocabulary)
        private static readonly Dictionary<string, string[]> KeywordPatterns = new(StringComparer.OrdinalIgnoreCase)
        {
            [Architecture] = [
                "WALL", "DUVAR", "DOOR", "KAPI", "WINDOW", "PENCERE",
                "FURN", "MOBILYA", "STAIR", "MERDIVEN", "ROOF", "CATI",
                "FLOOR", "DOSEME", "CEIL", "TAVAN", "GLAZ", "COLUMN",
                "KOLON", "ELEV", "ASANSOR", "KITCHEN", "MUTFAK",
                "CLNG", "AREA", "ALAN",
                // Italian
                "PARETE", "MURO", "MURATURA", "PORTA", "FINESTRA", "SCALA",
                "TETTO", "PAVIMENTO", "SOFFITTO", "CONTROSOFFITTO", "COSTRUZION",
                "DEMOLIZION", "SERRAMENTI", "INFISSI", "COPERTURA", "ARREDO",
                "CUCINA", "PILASTRO", "SOLAIO",
                // French
                "MUR", "PORTE", "FENETRE", "ESCALIER", "TOIT", "PLANCHER",
                "PLAFOND", "CUISINE",
                // German
                "WAND", "TUR", "FENSTER", "TREPPE", "DACH", "BODEN", "DECKE", "KUCHE",
                // Spanish
                "PARED", "PUERTA", "VENTANA", "ESCALERA", "TECHO", "SUELO"
            ],
            [Structural] = [
                "BEAM", "KIRIS", "FNDN", "FOUNDATION", "TEMEL",
                "SLAB", "FOOTING", "REBAR",
                // Italian
                "TRAVE", "FONDAZION", "ARMATURA",
                // French
                "POUTRE", "FONDATION",
                // German
                "BALKEN", "FUNDAMENT"
            ],
            [Electrical] = [
                "LITE", "LIGHT", "AYDINLATMA", "POWR", "POWER", "PRIZ",
                "SWITCH", "ANAHTAR", "PANEL", "CABLE", "KABLO", "SWCH",
                // Italian
                "ILLUMINAZIONE", "ELETTRIC", "QUADRO", "CABLAGGIO", "CAVO",
                // French
                "ECLAIRAGE",
                // German
                "BELEUCHTUNG", "STECKDOSE"
            ],
            [Mechanical] = [
                "DUCT", "KANAL", "HVAC", "KLIMA", "DIFF", "DAMPER",
                // Italian
                "VENTILAZION", "CONDIZIONAMENTO", "CLIMATIZZAZIONE", "RISCALDAMENTO",
                "RADIATOR", "RADIATORI", "TERMOSIFON", "CALDAIA", "BOILER",
                "CONDOTTO", "CANALIZZAZION",
                // Turkish
                "HAVALANDIRMA", "ISITMA",
                // French
                "CHAUFFAGE",
                // German
                "HEIZUNG", "LUEFTUNG", "KESSEL"
            ],
            [Plumbing] = [
                "PIPE", "BORU", "FIXT", "FIXTURE", "TESISAT",
                "SANR", "DRAIN",
                // Italian
                "SANITARI", "SANITARIO", "SCARICH", "TUBAZION", "FOGNATURA", "FOGNA", "LAVABO",
                // French
                "TUYAU",
                // German
                "ROHR", "ABFLUSS", "ABWASSER", "SANITAIRE", "SANITAER"
            ],
            [Fire] = [
                "SPRN", "SPRINKLER", "SONDURME",
                "ALARM", "SMOKE", "DUMAN",
                "EXTN", "SPKL",
                // Italian
                "ANTINCENDIO", "INCENDIO",
                // German
                "BRANDSCHUTZ",
                // Turkish
                "YANGINDEN"
            ],
            [Civil] = [
                "TOPO", "ROAD", "CURB",
                "STRM", "WATR", "SSWR", "CONTOUR", "SURVEY",
                // Italian
                "STRADA",
                // French
                "ROUTE",
                // German
                "STRASSE",
                // Spanish
                "CARRETERA"
            ],
            [Landscape] = [
                "PLNT", "PLANT", "BITKI", "WALK", "AGAC", "TREE",
                "SHRUB",
                "IRRG", "TURF",
                // Italian
                "IRRIGAZIONE",
                // German
                "PFLANZE"
            ],
            [Equipment] = [
                "CASE", "CASEWORK", "SPCQ", "APPLIANCE", "IMPIANTO", "IMPIANTI"
            ],
            [General] = [
                "ANNO", "GRID", "AKSE", "SITE", "ARAZI", "TTLB", "PAFTA",
                "DETL", "DETAY", "NPLT", "BASILMAZ", "SINIR", "BNDY",
                "REFR", "INFO",
                // Italian
                "GRIGLIA", "QUOTA", "QUOTATURA", "DETTAGLIO"
            ]
        };

        // Element type keywords for secondary detection
        private static readonly Dictionary<string, string[]> ElementTypeKeywords = new(StringComparer.OrdinalIgnoreCase)
        {
            [Architecture] = [
                "DOOR", "WINDOW", "CHAIR", "TABLE", "BED", "SINK", "TOILET", "BATH",
                "KAPI", "PENCERE", "SANDALYE", "MASA"
            ],
            [Structural] = [
                "BEAM", "COLUMN", "REBAR", "FOOTING", "PILE"
            ],
            [Electrical] = [
                "SWITCH", "OUTLET", "PANEL", "LAMP", "LIGHT",
                "SOCKET", "PRIZ", "LAMBA"
            ],
            [Mechanical] = [
                "DIFFUSER", "GRILLE", "FAN", "PUMP", "DAMPER"
            ],
            [Plumbing] = [
                "VALVE", "FAUCET", "DRAIN",
                "MUSLUK"
            ],
            [Fire] = [
                "SPRINKLER", "EXTINGUISHER", "DETECTOR"
            ],
            [Civil] = [
                "MANHOLE", "HYDRANT", "CATCHBASIN", "CURB"
            ],
            [Landscape] = [
                "TREE", "SHRUB", "BENCH", "BOLLARD",
                "AGAC"
            ],
            [Equipment] = [
                "CABINET", "APPLIANCE", "CASEWORK", "COUNTER"
            ]
        };

        /// <summary>
        /// Detect the primary discipline of a DWG file from its layer names and block names.
        /// Returns a DisciplineProfile with detected discipline and confidence scores.
        /// </summary>
        /// <param name="sourceLayerNames">Raw layer names from the source DWG</param>
        /// <param name="blockNames">Optional block/attribute names found in the source DWG</param>
        /// <returns>Profile with primary discipline detection results</returns>
        public static DisciplineProfile Detect(List<string> sourceLayerNames, List<string>? blockNames = null)
        {
            var scores = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // Every discipline is seeded with 0 so the += below never hits a missing key. It also
            // means Scores always reports all ten disciplines, even those that matched nothing.
            foreach (var d in AllDisciplines) scores[d] = 0;

            // Phase 1: Layer name prefix analysis (strongest indicator)
            if (sourceLayerNames != null)
            {
                foreach (var layerName in sourceLayerNames)
                {
                    // Null or empty names are skipped and add nothing to any score.
                    if (string.IsNullOrEmpty(layerName)) continue;
                    var upper = layerName.ToUpperInvariant();

                    // Check AIA/NCS prefixes
                    bool prefixMatched = false;
                    // The break only leaves the inner prefix loop, so one layer can score for
                    // several disciplines, but at most +3 for each. The prefixes are matched on
                    // the upper-cased name, so a lower-case "a-wall" counts the same as "A-WALL".
                    foreach (var kvp in AiaPrefixes)
                    {
                        foreach (var prefix in kvp.Value)
                        {
                            if (upper.StartsWith(prefix.ToUpperInvariant()))
                            {
                                scores[kvp.Key] += 3; // High confidence for prefix match
                                prefixMatched = true;
                                break;
                            }
                        }
                    }

                    // Phase 2: Keyword substring matching (for non-conventional naming)
                    if (!prefixMatched)
                    {
                        foreach (var kvp in KeywordPatterns)
                        {
                            foreach (var keyword in kvp.Value)
                            {
                                // This is a plain substring test, so short keywords also match
                                // inside longer words. For example, "TUR" matches "FURNITURE" and
                                // "MUR" matches "MURATURA". Each discipline gains at most +2 per
                                // layer.
                                if (upper.Contains(keyword.ToUpperInvariant()))
                                {
                                    scores[kvp.Key] += 2; // Medium confidence for keyword match
                                    break;
                                }
                            }
                        }
                    }
                }
            }

            // Phase 3: Block name analysis (element type keywords)
            if (blockNames != null)
            {
                foreach (var blockName in blockNames)
                {
                    if (string.IsNullOrEmpty(blockName)) continue;
                    var upper = blockName.ToUpperInvariant();

                    // Unlike the layer phases, a block scores for only one discipline: the first
                    // one in the table's enumeration order that has any matching keyword. General
                    // has no entry here, so block names never raise General.
                    foreach (var kvp in ElementTypeKeywords)
                    {
                        bool keywordMatched = false;
                        foreach (var keyword in kvp.Value)
                        {
                            if (upper.Contains(keyword.ToUpperInvariant()))
                            {
                                scores[kvp.Key] += 1; // Bonus points from element types
                                keywordMatched = true;
                                break;
                            }
                        }
                        if (keywordMatched) break;
                    }
                }
            }

            // Determine primary discipline (highest score, excluding General)
            var ranked = scores
                .Where(kvp => kvp.Key != General && kvp.Value > 0)
                .OrderByDescending(kvp => kvp.Value)
                .ToList();

            string? primary = ranked.Count > 0 ? ranked[0].Key : null;

            // Determine secondary disciplines (anything scoring close to the primary)
            var secondary = ranked
                .Skip(1)
                .Where(kvp => primary != null && kvp.Value >= ranked[0].Value * 0.3)
                .Select(kvp => kvp.Key)
                .ToList();

            return new DisciplineProfile
            {
                Primary = primary,
                Secondary = secondary,
                Scores = scores
            };
        }

        /// <summary>
        /// Group layer standards by selected disciplines with priority ordering.
        /// Returns (priority, included, excluded) groups.
        /// </summary>
        public static (List<LayerStandard> Priority, List<LayerStandard> Included, List<LayerStandard> Excluded)
            GroupByPriority(List<LayerStandard> allStandards, DisciplineSelection selection)
        {
            // With no selection or no primary discipline, every standard is returned in the
            // priority group, as the same list instance that was passed in. The other two groups
            // are new empty lists.
            if (selection?.PrimaryDiscipline == null)
            {
                return (allStandards, new List<LayerStandard>(), new List<LayerStandard>());
            }

            string primary = selection.PrimaryDiscipline;
            // A null IncludedDisciplines list is treated as empty, so everything outside the
            // primary discipline and General goes to excluded.
            var included = new HashSet<string>(selection.IncludedDisciplines ?? new List<string>(), StringComparer.OrdinalIgnoreCase);

            var priority = new List<LayerStandard>();
            var inc = new List<LayerStandard>();
            var excluded = new List<LayerStandard>();

            foreach (var ls in allStandards)
            {
                string discipline = ls.Discipline;
                // A standard with no discipline is classified from its name. Names that match
                // nothing fall back to General and so always land in the priority group.
                if (string.IsNullOrEmpty(discipline))
                {
                    // Try to infer from layer name
                    discipline = InferDiscipline(ls.Name);
                }

                // General standards always go to the priority group, whatever discipline was
                // chosen.
                if (string.Equals(discipline, primary, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(discipline, General, StringComparison.OrdinalIgnoreCase))
                {
                    priority.Add(ls);
                }
                else if (included.Contains(discipline))
                {
                    inc.Add(ls);
                }
                else
                {
                    excluded.Add(ls);
                }
            }

            return (priority, inc, excluded);
        }

        /// <summary>
        /// Infer discipline from a layer name using prefix and keyword matching.
        /// </summary>
        public static string InferDiscipline(string layerName)
        {
            // Unlike Detect, this method does no scoring: the first prefix or keyword that matches
            // decides the result. A name that could belong to several disciplines therefore
            // depends on the table order.
            if (string.IsNullOrEmpty(layerName)) return General;

            var upper = layerName.ToUpperInvariant();

            // Check AIA/NCS prefixes first (strongest)
            foreach (var kvp in AiaPrefixes)
            {
                foreach (var prefix in kvp.Value)
                {
                    if (upper.StartsWith(prefix.ToUpperInvariant()))
                        return kvp.Key;
                }
            }

            // Then keyword matching
            foreach (var kvp in KeywordPatterns)
            {
                foreach (var keyword in kvp.Value)
                {
                    if (upper.Contains(keyword.ToUpperInvariant()))
                        return kvp.Key;
                }
            }

            // A name that matches nothing returns General rather than null, so callers always get
            // a discipline.
            return General;
        }

        /// <summary>
        /// Infer the standard family label for a layer, based on the naming pattern.
        /// Returns null if the pattern does not match a recognised standard family.
        /// Examples:
        ///   "AR-WALL-M2" -> "ISO_13567"
        ///   "ARCH-DOORS" -> "AIA_NCS"
        ///   "IfcWall"    -> null
        /// </summary>
        public static string? InferStandardFamily(string? layerName)
        {
            if (string.IsNullOrEmpty(layerName)) return null;

            // ISO-style: Agent-Element-Presentation or Agent-Element-Presentation-Status
            // Agents: AR, ST, ME, PL, EL, FP, CV, LS, GN, EQ
            // Presentation codes: M1/M2/M3 (model views), P1/P2/P3 (planning views)
            var parts = layerName.Split('-');
            // A name with no hyphen can never be assigned a family.
            if (parts.Length >= 2)
            {
                // ISO 13567: two-letter agent prefix followed by hyphen and 3-field structure
                var agentPrefixes = new[] { "AR", "ST", "ME", "PL", "EL", "FP", "CV", "LS", "GN", "EQ" };
                // The ISO check runs before the AIA check. That order matters, because a name like
                // "EL-LITE-P1" would not match the AIA list anyway, but a name like "A-WALL-M2"
                // has no ISO agent and so falls through to AIA.
                if (parts.Length >= 3)
                {
                    var firstPart = parts[0].ToUpperInvariant();
                    var presentationCodes = new[] { "M1", "M2", "M3", "P1", "P2", "P3" };
                    // Both the agent and the presentation code must match. "AR-WALL-X1" fails the
                    // ISO test, and because "AR" is not in the AIA list either, it returns null.
                    if (agentPrefixes.Contains(firstPart) && presentationCodes.Contains(parts[2].ToUpperInvariant()))
                        return "ISO_13567";
                }

                // AIA/NCS: 2-part TYPE-DESCRIPTOR naming, e.g. "ARCH-DOORS"
                var aiaSinglePartPrefixes = new[]
                {
                    "A", "S", "E", "M", "P", "F", "C", "L", "Q", "G",
                    "ARCH", "STR", "STRU", "ELEC", "MECH", "PLB", "PLMB",
                    "FIRE", "CIV", "CIVIL", "LAND", "EQPM", "GEN"
                };
                var firstPartUpper = parts[0].ToUpperInvariant();
                // Only the exact first field is compared, not a prefix. So "ARCHI-DOORS" returns
                // null while "ARCH-DOORS" returns AIA_NCS.
                if (aiaSinglePartPrefixes.Contains(firstPartUpper))
                    return "AIA_NCS";
            }

            return null;
        }

        /// <summary>
        /// Infer the element code slot for a layer.
        /// ISO 13567 layers have 3 content fields (Agent-Element-Presentation):
        ///   e.g. "AR-WALL-M2" -> element code = "WALL", presentation = "M2"
        /// Optionally a 4th status field: "AR-WALL-M2-N"
        /// AIA/NCS layers may use multi-word descriptors: "ARCH-DOORS" -> "DOORS"
        /// Returns the 2nd field (element code) for ISO 13567, or everything after the 1st field for AIA/NCS.
        /// </summary>
        public static string? InferElementCode(string? layerName)
        {
            if (string.IsNullOrEmpty(layerName)) return null;
            var parts = layerName.Split('-');
            if (parts.Length < 2) return null;

            string? detectedFamily = InferStandardFamily(layerName);

            if (detectedFamily == "ISO_13567" && parts.Length >= 3)
            {
                // ISO 13567: 2nd part (index 1) is the element code
                return parts[1].ToUpperInvariant();
            }

            // For AIA names the descriptor keeps its inner hyphens. For example, "E-LITE-EMER"
            // gives "LITE-EMER".
            if (detectedFamily == "AIA_NCS" && parts.Length >= 2)
            {
                // AIA/NCS: everything after the first part is the element/descriptor
                return string.Join("-", parts.Skip(1)).ToUpperInvariant();
            }

            // Generic fallback: 2nd part
            if (parts.Length < 2) return null;
            // Names in no recognised family still return their second field, so any hyphenated
            // name yields a code. For example, "Foo-Bar" gives "BAR". Null is returned only when
            // the name has no hyphen.
            return parts[1].ToUpperInvariant();
        }

        /// <summary>
        /// Infer the Agent Responsible slot (ISO 13567) from a layer name.
        /// Only populated for ISO 13567 layers with the agent prefix in the first part.
        /// Returns null for other standard families (AIA/NCS etc.).
        /// </summary>
        public static string? InferAgentResponsible(string? layerName)
        {
            if (string.IsNullOrEmpty(layerName)) return null;
            string? family = InferStandardFamily(layerName);
            if (family != "ISO_13567") return null;
            var parts = layerName.Split('-');
            if (parts.Length < 1) return null;
            // An ISO_13567 result guarantees at least three fields, so parts[0] is always the
            // agent code checked by InferStandardFamily.
            return parts[0].ToUpperInvariant();
        }

        /// <summary>
        /// Infer the presentation code slot for a layer.
        /// Presentation codes (ISO 13567): M1/M2/M3/P1/P2/P3 in the 3rd field.
        /// M = 3D model view, P = planning/drawing view.
        /// Returns null if the layer is not ISO 13567 or has no presentation field.
        /// </summary>
        public static string? InferPresentationCode(string? layerName)
        {
            if (string.IsNullOrEmpty(layerName)) return null;
            string? family = InferStandardFamily(layerName);
            if (family != "ISO_13567") return null;
            var parts = layerName.Split('-');
            if (parts.Length < 3) return null;
            string fieldValue = parts[2].ToUpperInvariant();
            var validPresentationCodes = new[] { "M1", "M2", "M3", "P1", "P2", "P3" };
            if (!validPresentationCodes.Contains(fieldValue)) return null;
            return fieldValue;
        }

        /// <summary>
        /// Infer the 4th status field (ISO 13567 optional): "AR-WALL-M2-N" -> "N".
        /// N=New, E=Existing, D=Demolished, T=Temporary.
        /// Returns null if not present or not ISO 13567.
        /// </summary>
        public static string? InferStatus(string? layerName)
        {
            if (string.IsNullOrEmpty(layerName)) return null;
            string? family = InferStandardFamily(layerName);
            if (family != "ISO_13567") return null;
            var parts = layerName.Split('-');
            if (parts.Length < 4) return null;
            string fieldValue = parts[3].ToUpperInvariant();
            var validStatusCodes = new[] { "N", "E", "D", "T" };
            // An unknown fourth field gives null even though the layer is still ISO_13567. For
            // example, "AR-WALL-M2-X" has no status.
            return validStatusCodes.Contains(fieldValue) ? fieldValue : null;
        }
    }
}
