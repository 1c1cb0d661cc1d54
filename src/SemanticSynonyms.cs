/*
 * Maps layer names from construction drawings onto language-neutral concept keys, then uses those
 * keys to cut a large standard layer library down to the entries worth offering for one source
 * layer. A hand-written table maps each concept key to words from several languages and to common
 * abbreviations. The static constructor inverts that table into a token index, which GetConcept
 * and ExtractConcepts read. NarrowCandidates scores every standard layer against the source layer
 * by shared concepts, discipline and element code. When the source yields neither concepts nor an
 * organisation vocabulary match, it instead builds a per-discipline spread with
 * StratifyGenericFallback.
 */
#pragma warning disable CS1591
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ralsalio.Plugin
{
    public static class SemanticSynonyms
    {
        /// <summary>
        /// Maps each concept key to its vocabulary. Keys are upper case and the dictionary uses the
        /// default case-sensitive comparer, so GetSynonyms upper-cases its argument before the
        /// lookup. A word can appear under more than one key: TECHO is under both ROOF and CEILING,
        /// and TESISAT under both FIXTURE and SYSTEM. The reverse index keeps only one concept for
        /// such a word.
        /// </summary>
        private static readonly Dictionary<string, string[]> CanonicalConcepts = new Dictionary<string, string[]>
        {
            // === ARCHITECTURE ===
            ["WALL"] = new[] { "WALL", "WALLS", "DUVAR", "MUR", "WAND", "MAUER", "PARETE", "MURO", "PARED", "PAREDE", "MURATURA", "MACONNERIE", "MAUERWERK", "MAMPOSTERIA", "ALVENARIA", "KAGIR", "TRAMEZZO", "TRAMEZZA" },
            ["DOOR"] = new[] { "DOOR", "DOORS", "KAPI", "PORTE", "TUR", "TUER", "PORTA", "PUERTA" },
            ["WINDOW"] = new[] { "WINDOW", "WINDOWS", "WIND", "PENCERE", "FENETRE", "FENSTER", "FINESTRA", "VENTANA", "SERRAMENTI", "INFISSI", "MENUISERIE", "DOGRAMA", "CAIXILHARIA", "CARPINTERIA" },
            ["COLUMN"] = new[] { "COLUMN", "COLUMNS", "KOLON", "COL", "COLONNE", "SAULE", "COLONNA", "COLUMNA", "PILLAR", "SUTUN", "PILASTRO" },
            ["STAIR"] = new[] { "STAIR", "STAIRS", "STAIRCASE", "MERDIVEN", "ESCALIER", "TREPPE", "SCALA", "ESCALERA" },
            ["ROOF"] = new[] { "ROOF", "CATI", "TOIT", "DACH", "TETTO", "TECHO", "CUBIERTA", "COPERTURA" },
            ["FLOOR"] = new[] { "FLOOR", "DOSEME", "PLANCHER", "BODEN", "PAVIMENTO", "SUELO", "SLAB", "SOLAIO", "PAVIMENTAZIONE" },
            ["CEILING"] = new[] { "CEILING", "CEIL", "TAVAN", "PLAFOND", "DECKE", "SOFFITTO", "TECHO", "CLNG", "CONTROSOFFITTO" },
            ["FURNITURE"] = new[] { "FURNITURE", "FURN", "MOBILYA", "MEUBLE", "MOBEL", "MOBILE", "MUEBLE", "CASEWORK", "ARREDO", "ARREDI" },
            ["KITCHEN"] = new[] { "KITCHEN", "MUTFAK", "CUISINE", "KUCHE", "CUCINA", "COCINA" },
            ["ELEVATOR"] = new[] { "ELEVATOR", "ELEV", "ASANSOR", "ASCENSEUR", "AUFZUG", "ASCENSORE", "ASCENSOR", "LIFT" },
            ["RAMP"] = new[] { "RAMP", "RAMPA", "RAMPE" },
            ["CLADDING"] = new[] { "CLADDING", "RIVESTIMENTO", "REVETEMENT", "VERKLEIDUNG", "REVESTIMIENTO", "KAPLAMA", "FACCIATE", "FACCIATA" },
            ["PARTITION"] = new[] { "PARTITION", "PARTITIONS", "BOLME", "CLOISON", "TRENNWAND", "TABIQUE", "DIVISORIA" },
            ["DEMOLITION"] = new[] { "DEMOLITION", "DEMO", "DEMOLIZIONE", "DEMOLIZIONI", "DEMOLICION", "ABRISS", "ABBRUCH", "YIKIM" },
            ["CONSTRUCTION"] = new[] { "CONSTRUCTION", "COSTRUZIONE", "COSTRUZIONI", "BAU", "CONSTRUCCION", "CONSTRUCAO", "INSAAT", "YAPIM" },
            ["SHELF"] = new[] { "SHELF", "SHELVING", "SHEL", "RAF", "ETAGERE", "REGAL", "SCAFFALE", "ESTANTE" },
            ["SILL"] = new[] { "SILL", "DENIZLIK", "APPUI", "FENSTERBANK", "DAVANZALE", "ALFEIZAR" },
            ["HEADER"] = new[] { "HEADER", "HEAD", "LENTO", "LINTEAU", "STURZ", "ARCHITRAVE" },
            ["FURRING"] = new[] { "FURRING", "FURR", "STRAPPING", "GIYDIRME" },
            ["CORE"] = new[] { "CORE", "CEKIRDEK", "NOYAU", "KERN", "NUCLEO" },

            // === ELECTRICAL ===
            ["PANEL"] = new[] { "PANEL", "PANO", "TABLEAU", "SCHALTSCHRANK", "QUADRO", "QUADRI", "PANELS" },

            // === STRUCTURAL ===
            ["BEAM"] = new[] { "BEAM", "BEAMS", "KIRIS", "POUTRE", "BALKEN", "TRAVE", "VIGA" },
            ["FOUNDATION"] = new[] { "FOUNDATION", "FNDN", "FOOTING", "TEMEL", "FONDATION", "FUNDAMENT", "FONDAZIONE", "FONDAZIONI", "CIMIENTO" },
            ["REBAR"] = new[] { "REBAR", "REINFORCEMENT", "REINF", "DONATLI", "ARMATURE", "BEWEHRUNG", "ARMATURA" },
            ["BRACE"] = new[] { "BRACE", "BRACING", "CAPRAZ", "CONTREVENTEMENT" },

            // === ELECTRICAL ===
            ["LIGHT"] = new[] { "LIGHT", "LIGHTING", "LITE", "AYDINLATMA", "ECLAIRAGE", "BELEUCHTUNG", "ILLUMINAZIONE", "ILUMINACION", "LAMBA", "LAMP" },
            ["POWER"] = new[] { "POWER", "POWR", "PRIZ", "OUTLET", "SOCKET", "STECKDOSE", "PRESA", "ELETTRICO", "ELETTRICI" },
            ["SWITCH"] = new[] { "SWITCH", "SWCH", "ANAHTAR", "INTERRUPTEUR", "SCHALTER", "INTERRUTTORE" },
            ["CABLE"] = new[] { "CABLE", "KABLO", "WIRE", "CABLAGE", "KABEL", "CAVO", "CABLAGGIO" },

            // === MECHANICAL ===
            ["DUCT"] = new[] { "DUCT", "DUCTS", "KANAL", "CONDUIT", "LUFTKANAL", "CONDOTTO", "CONDUCTO", "CANALIZZAZIONE", "CANALIZZAZIONI" },
            ["HVAC"] = new[] { "HVAC", "KLIMA", "CVC", "HLK", "CLIMATISATION", "CLIMATIZZAZIONE", "CONDIZIONAMENTO" },
            ["VENTILATION"] = new[] { "VENTILATION", "VENT", "HAVALANDIRMA", "VENTILAZIONE", "VENTILAZIONI", "LUEFTUNG", "VENTILACION", "VENTILACAO" },
            ["HEATING"] = new[] { "HEATING", "ISITMA", "RISCALDAMENTO", "CHAUFFAGE", "HEIZUNG", "CALEFACCION", "AQUECIMENTO" },
            ["RADIATOR"] = new[] { "RADIATOR", "RADIATORE", "RADIATORI", "TERMOSIFONE", "TERMOSIFONI", "HEIZKOERPER", "RADYATOR" },
            ["BOILER"] = new[] { "BOILER", "CALDAIA", "CALDAIE", "CHAUDIERE", "KESSEL", "CALDERA", "CALDEIRA", "KAZAN", "KOMBI" },
            ["DIFFUSER"] = new[] { "DIFFUSER", "DIFF", "ANEMOSTAT", "MENFEZ", "BOUCHE", "DIFUSOR", "DIFFUSORE" },
            ["DAMPER"] = new[] { "DAMPER", "DAMPFER", "KLAPE", "SERRANDA", "SERRANDE" },

            // === PLUMBING ===
            ["PIPE"] = new[] { "PIPE", "PIPES", "PIPING", "BORU", "TUYAU", "ROHR", "TUBO", "TUBERIA", "TUBAZIONE", "TUBAZIONI" },
            ["DRAIN"] = new[] { "DRAIN", "DRAINAGE", "GIDER", "DRENAJ", "ABFLUSS", "SCARICO", "SCARICHI", "DESAGUE", "FOGNATURA", "FOGNA" },
            ["FIXTURE"] = new[] { "FIXTURE", "FIXT", "TESISAT", "SANITAIRE", "SANITAER", "SANITARIO", "SANITARI", "LAVABO", "SINK" },
            ["VALVE"] = new[] { "VALVE", "VANA", "VANNE", "VENTIL", "VALVOLA", "VALVULA" },
            ["SEWAGE"] = new[] { "SEWAGE", "SEWER", "KANALIZASYON", "EGOUT", "ABWASSER", "ALCANTARILLADO", "ESGOTO", "FOGNARIO" },

            // === FIRE PROTECTION ===
            ["SPRINKLER"] = new[] { "SPRINKLER", "SPRNK", "SPRN", "SPKL", "SONDURME", "EXTINCTEUR", "SPRINKLERANLAGE" },
            ["ALARM"] = new[] { "ALARM", "YANGIN", "SMOKE", "DUMAN", "DETECTEUR", "RAUCHMELDER", "RILEVATORE" },
            ["FIREPROTECTION"] = new[] { "ANTINCENDIO", "INCENDIO", "BRANDSCHUTZ", "PROTECCION", "YANGINDEN" },

            // === CIVIL ===
            ["ROAD"] = new[] { "ROAD", "ROADS", "YOL", "ROUTE", "STRASSE", "STRADA", "CARRETERA" },
            ["TOPOGRAPHY"] = new[] { "TOPO", "TOPOGRAPHY", "CONTOUR", "SURVEY", "HALIHAZIR" },
            ["SITE"] = new[] { "SITE", "ARAZI", "TERRAIN", "GELANDE", "TERRENO", "VAZIYET" },

            // === LANDSCAPE ===
            ["PLANT"] = new[] { "PLANT", "PLNT", "PLANTING", "BITKI", "PLANTE", "PFLANZE", "PIANTA", "AGAC", "TREE", "SHRUB" },
            ["IRRIGATION"] = new[] { "IRRIGATION", "IRRG", "SULAMA", "BEWASSERUNG", "IRRIGAZIONE" },

            // === ANNOTATION ===
            ["GRID"] = new[] { "GRID", "AKSE", "AXIS", "GRILLE", "RASTER", "GRIGLIA" },
            ["ANNOTATION"] = new[] { "ANNO", "ANNOTATION", "TEXT", "NOTE", "DIMENSION", "DIM", "OLCU", "YAZI", "QUOTA", "QUOTATURA" },
            ["TITLEBLOCK"] = new[] { "TITLEBLOCK", "TTLB", "PAFTA", "CARTOUCHE", "SCHRIFTFELD", "CARTIGLIO" },
            ["HATCH"] = new[] { "HATCH", "TARAMA", "HACHURE", "SCHRAFFUR", "TRATTEGGIO" },
            ["BOUNDARY"] = new[] { "BOUNDARY", "BNDY", "SINIR", "LIMITE", "GRENZE", "CONFINE" },
            ["DETAIL"] = new[] { "DETAIL", "DETL", "DETAY", "DETTAGLIO", "PARTICOLARE" },

            // === SPACE ===
            ["SPACE"] = new[] { "SPACE", "ROOM", "AREA", "ALAN", "ODA", "MEKAN", "ESPACE", "RAUM", "SPAZIO", "LOCALE", "AMBIENTE" },
            ["TOILET"] = new[] { "TOILET", "BATHROOM", "WC", "TUVALET", "BANYO", "TOILETTE", "TOILETTEN", "BAGNO", "BANO" },

            // === SITE ===
            ["PARKING"] = new[] { "PARKING", "PARK", "OTOPARK", "STATIONNEMENT", "PARKPLATZ", "PARCHEGGIO", "APARCAMIENTO", "GARAGE" },
            ["FENCE"] = new[] { "FENCE", "FENCING", "CIT", "CLOTURE", "ZAUN", "RECINZIONE", "CERCA", "VALLA" },
            ["POOL"] = new[] { "POOL", "HAVUZ", "PISCINE", "SCHWIMMBAD", "PISCINA" },
            ["BALCONY"] = new[] { "BALCONY", "BALKON", "BALCON", "BALKONE", "BALCONE" },

            // === INSULATION ===
            ["INSULATION"] = new[] { "INSULATION", "ISOLAMENTO", "ISOLATION", "DAEMMUNG", "AISLAMIENTO", "YALITIM", "COIBENTAZIONE" },
            ["WATERPROOFING"] = new[] { "WATERPROOFING", "IMPERMEABILIZZAZIONE", "ETANCHEITE", "ABDICHTUNG", "IMPERMEABILIZACION", "SU_YALITIM" },

            // === GENERAL SYSTEM ===
            ["SYSTEM"] = new[] { "IMPIANTO", "IMPIANTI", "INSTALLATION", "ANLAGE", "INSTALACION", "INSTALACAO", "TESISAT" }
        };

        /// <summary>
        /// Reverse index from every vocabulary word to its concept key. It compares
        /// case-insensitively, is filled once by the static constructor and is only read
        /// afterwards.
        /// </summary>
        private static readonly Dictionary<string, string> TokenToConcept;

        /// <summary>
        /// Runs once before the class is first used. CanonicalConcepts is already populated by
        /// then, because static field initializers run before the static constructor body.
        /// </summary>
        static SemanticSynonyms()
        {
            TokenToConcept = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var kv in CanonicalConcepts)
                foreach (var tok in kv.Value)
                    TokenToConcept[tok] = kv.Key;
        }

        /// <summary>Looks up the canonical concept for a token (case-insensitive). Returns null if unknown.</summary>
        public static string GetConcept(string token)
        {
            // A null or empty token returns null, the same as an unknown token, so callers need
            // only one null check.
            if (string.IsNullOrEmpty(token)) return null;
            // Matches whole tokens only: "WALLS" maps to WALL because it is listed, but "WALLTYPE"
            // maps to nothing, since there is no prefix or substring matching. On a miss,
            // TryGetValue leaves concept null.
            TokenToConcept.TryGetValue(token.ToUpperInvariant(), out string concept);
            return concept;
        }

        /// <summary>Extracts canonical concepts from a dash/underscore/dot-segmented layer name.</summary>
        public static List<string> ExtractConcepts(string layerName)
        {
            if (string.IsNullOrEmpty(layerName)) return new List<string>();
            // For example, "A-WALL_EXT.NEW" splits into A, WALL, EXT and NEW. Empty entries are
            // dropped, so "A--WALL" gives just A and WALL.
            var tokens = layerName.ToUpperInvariant().Split(new[] { '-', '_', '.', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            var concepts = new List<string>();
            foreach (var tok in tokens)
            {
                var c = GetConcept(tok);
                // Unknown tokens are skipped, and a concept reached twice is kept once, in
                // first-seen order. For example, "M-DUCT-VENT-DUCTS" yields [DUCT, VENTILATION].
                if (c != null && !concepts.Contains(c)) concepts.Add(c);
            }
            return concepts;
        }

        /// <summary>Returns all synonyms in a canonical concept's vocabulary, or empty if unknown.</summary>
        public static string[] GetSynonyms(string concept)
        {
            // A null or empty argument returns a new empty array, never null.
            if (string.IsNullOrEmpty(concept)) return new string[0];
            CanonicalConcepts.TryGetValue(concept.ToUpperInvariant(), out var syns);
            // An unknown key also returns an empty array. Only concept keys are looked up, not
            // vocabulary words: "wall" returns WALL's vocabulary, but "WALLS" returns nothing.
            return syns ?? new string[0];
        }

        /// <summary>
        /// Creates a lean subset of the standard library for LLM context using semantic narrowing.
        /// If the library is small (configurable limit), it returns the entire list.
        /// </summary>
        public static List<LayerStandard> NarrowCandidates(string sourceLayer, List<LayerStandard> standardLayers, int maxCandidates = 25, Dictionary<string, (string orgName, string discipline, float confidence)> orgVocab = null)
        {
            // When the library already fits within maxCandidates, the caller's own list is
            // returned as is and no scoring takes place. A null library returns null.
            if (standardLayers == null || standardLayers.Count <= maxCandidates)
                return standardLayers;

            // sourceConcepts is a new list built here, so appending the organisation name below
            // changes nothing outside this call.
            var sourceConcepts = ExtractConcepts(sourceLayer);
            string sourceDiscipline = DisciplineDetector.InferDiscipline(sourceLayer);

            // Captured before the organisation name is appended, so it reflects only the concepts
            // found in the layer name itself.
            bool sourceHasConcepts = sourceConcepts.Count > 0;
            bool orgMatchFound = false;
            string orgMatchName = null;
            string orgMatchDiscipline = null;

            if (orgVocab != null)
            {
                // The organisation vocabulary is keyed by normalised layer names, so the source
                // name goes through the same normaliser before the lookup.
                string normalizedSource = LayerNameNormalizer.Normalize(sourceLayer);
                if (orgVocab.TryGetValue(normalizedSource, out var orgMatch))
                {
                    orgMatchName = orgMatch.orgName;
                    orgMatchDiscipline = orgMatch.discipline;
                    orgMatchFound = true;
                    // The organisation's name is added as though it were a concept. It only scores
                    // if it equals a concept key taken from some standard layer's name or element
                    // code, for example an orgName of "WALL".
                    if (!string.IsNullOrEmpty(orgMatch.orgName) && !sourceConcepts.Contains(orgMatch.orgName))
                        sourceConcepts.Add(orgMatch.orgName);
                }
            }

            // With no concept and no organisation entry there is nothing to rank by, so the code
            // spreads the choice across disciplines instead.
            if (!sourceHasConcepts && !orgMatchFound)
            {
                int wideMaxCount = PromptStore.GetConfig().NarrowingWideMax;
                // If the library is within the configured wide limit, it is returned whole.
                // Otherwise a discipline-balanced subset sized around that limit is returned.
                return standardLayers.Count > wideMaxCount ? StratifyGenericFallback(standardLayers, wideMaxCount) : standardLayers;
            }

            // Worked example: source "A-WALL" (concept WALL, architectural discipline) against a
            // standard layer "A-WALL-FULL" with the same discipline and element code "WALL". That
            // scores 10 for the shared concept, 5 for the discipline and 8 for the code, 23 in
            // total. A matching organisation discipline adds 7 more, for 30.
            var scored = new List<(LayerStandard layer, int score)>();
            foreach (var stdLayer in standardLayers)
            {
                int score = 0;

                // +10 per shared canonical concept with the source layer
                var stdConcepts = ExtractConcepts(stdLayer.Name);
                foreach (var c in sourceConcepts)
                    if (stdConcepts.Contains(c)) score += 10;

                // +5 discipline match
                string stdDiscipline = stdLayer.Discipline ?? DisciplineDetector.InferDiscipline(stdLayer.Name);
                // A source discipline of General earns no bonus, because General would match many
                // unrelated layers.
                if (!string.IsNullOrEmpty(sourceDiscipline) && sourceDiscipline != DisciplineDetector.General &&
                    string.Equals(sourceDiscipline, stdDiscipline, StringComparison.OrdinalIgnoreCase))
                    score += 5;

                // +7 if standard layer's discipline matches org vocabulary discipline
                if (!string.IsNullOrEmpty(orgMatchDiscipline) && orgMatchDiscipline != DisciplineDetector.General &&
                    string.Equals(orgMatchDiscipline, stdDiscipline, StringComparison.OrdinalIgnoreCase))
                    score += 7;

                // +8 if standard layer's element code maps to a source concept
                if (!string.IsNullOrEmpty(stdLayer.ElementCode))
                {
                    // The element code is looked up as a single token, so a code of "DOOR" or
                    // "TUR" both resolve to DOOR.
                    string stdCodeConcept = GetConcept(stdLayer.ElementCode);
                    if (stdCodeConcept != null && sourceConcepts.Contains(stdCodeConcept)) score += 8;
                }

                scored.Add((stdLayer, score));
            }

            // OrderByDescending is stable, so layers with equal scores keep their library order.
            // Layers scoring 0 still fill the remaining slots when fewer than maxCandidates score
            // anything.
            var result = scored.OrderByDescending(s => s.score).Take(maxCandidates).Select(s => s.layer).ToList();

            // Always include General-discipline layers (HATCH, DEFPOINTS etc.) so
            // the LLM can resolve generic/untyped source layers like "0" or "1".
            foreach (var stdLayer in standardLayers)
            {
                string discipline = stdLayer.Discipline ?? DisciplineDetector.InferDiscipline(stdLayer.Name);
                // General layers are appended after the cut, so the result can exceed
                // maxCandidates by the number of General layers not already in it. Presence is
                // checked with LayerStandard's equality through List.Contains.
                if (string.Equals(discipline, DisciplineDetector.General, StringComparison.OrdinalIgnoreCase) && !result.Contains(stdLayer))
                    result.Add(stdLayer);
            }

            return result;
        }

        /// <summary>
        /// Builds a subset spread across disciplines for a source layer that gives no ranking
        /// signal. Pass 1 takes the first entries of every discipline group in library order. Pass
        /// 2 fills any remaining slots from the largest groups.
        /// </summary>
        private static List<LayerStandard> StratifyGenericFallback(List<LayerStandard> all, int maxCandidates)
        {
            var byDisc = new Dictionary<string, List<LayerStandard>>(StringComparer.OrdinalIgnoreCase);
            foreach (var l in all)
            {
                // Grouping is case-insensitive. A layer with no stored discipline and no inferable
                // one is grouped under General.
                string disc = l.Discipline ?? DisciplineDetector.InferDiscipline(l.Name) ?? DisciplineDetector.General;
                if (!byDisc.ContainsKey(disc)) byDisc[disc] = new List<LayerStandard>();
                byDisc[disc].Add(l);
            }

            var result = new List<LayerStandard>();
            // For example, 60 slots over 4 disciplines gives 15 each. Over 40 disciplines, 60/40
            // truncates to 1 and is raised to 2, so pass 1 alone can return 80 entries, more than
            // maxCandidates.
            int perDisc = Math.Max(2, maxCandidates / byDisc.Count);

            // Pass 1: one-or-more items per discipline
            foreach (var kv in byDisc)
            {
                int take = Math.Min(perDisc, kv.Value.Count);
                // GetRange takes at most the group's size, so a small group contributes all of its
                // layers.
                result.AddRange(kv.Value.GetRange(0, take));
            }

            // Pass 2: top-up from the largest discipline to honor maxCandidates
            if (result.Count < maxCandidates)
            {
                int remaining = maxCandidates - result.Count;
                // Tracks the names already taken, ignoring case. Pass 2 skips any name already in
                // this set, a check that pass 1 does not make.
                var added = new HashSet<string>(result.ConvertAll(l => l.Name), StringComparer.OrdinalIgnoreCase);
                // Largest groups are used first. For example, if pass 1 left 10 slots and ARCH is
                // the biggest group, all 10 come from ARCH entries beyond its first perDisc.
                foreach (var kv in byDisc.OrderByDescending(k => k.Value.Count))
                {
                    foreach (var l in kv.Value)
                    {
                        if (remaining <= 0) break;
                        if (!added.Contains(l.Name))
                        {
                            result.Add(l);
                            added.Add(l.Name);
                            remaining--;
                        }
                    }
                    // Stops scanning further groups once every slot is filled.
                    if (remaining <= 0) break;
                }
            }

            return result;
        }
    }
}
