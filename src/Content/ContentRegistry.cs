using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using WhisperOfTheWorld.Content.Models;

namespace WhisperOfTheWorld.Content
{
    /// <summary>
    /// Catálogo de misiones y oportunidades disponibles. Existe siempre, aunque ningún
    /// pack cargue, para que el resto del plugin no distinga ambos casos.
    /// </summary>
    public sealed class ContentRegistry
    {
        private Dictionary<string, QuestTemplate> templates = new Dictionary<string, QuestTemplate>(StringComparer.Ordinal);
        private Dictionary<string, List<string>> graphProblems = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        private Dictionary<string, List<string>> referenceProblems = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        private List<LoadedPack> packs = new List<LoadedPack>();
        private List<ContentIssue> issues = new List<ContentIssue>();

        /// <summary>
        /// Se invoca tras cada recarga completa del contenido y tras cada
        /// revalidación de referencias.
        /// </summary>
        public event Action Changed;

        public IReadOnlyList<LoadedPack> Packs { get { return packs; } }
        public IReadOnlyList<ContentIssue> Issues { get { return issues; } }
        public IReadOnlyDictionary<string, QuestTemplate> Templates { get { return templates; } }
        public bool ReferencesValidated { get; private set; }
        public string Fingerprint
        {
            get
            {
                // Sorting makes the fingerprint independent of load order. Only pack id and
                // revision take part, so content edits without a revision change keep the same
                // value, e.g. "a@2|b@1".
                return string.Join("|",
                    packs.Select(p => string.Format("{0}@{1}", p.Pack.PackId, p.Pack.Revision))
                        .OrderBy(s => s, StringComparer.Ordinal));
            }
        }

        public bool TryGet(string id, out QuestTemplate template)
        {
            return templates.TryGetValue(id, out template);
        }

        private Dictionary<string, OpportunityDefinition> opportunities = new Dictionary<string, OpportunityDefinition>(StringComparer.Ordinal);
        public IReadOnlyDictionary<string, OpportunityDefinition> Opportunities { get { return opportunities; } }
        public bool TryGetOpportunity(string id, out OpportunityDefinition definition) { return opportunities.TryGetValue(id, out definition); }
        public OpportunityDefinition MatchOpportunity(SiteKind kind, string prefab) { return SiteMatcher.Match(opportunities.Values, kind, prefab); }

        /// <summary>
        /// Una plantilla se ofrece solo si está bien encadenada Y casa con lo que
        /// realmente existe en este juego. Si no, no se propone nunca.
        /// </summary>
        public bool IsAvailable(string id)
        {
            // A quest is available only if it is loaded and has no entry in either problem map. A
            // null id throws from the dictionary lookup.
            return templates.ContainsKey(id)
                && !graphProblems.ContainsKey(id)
                && !referenceProblems.ContainsKey(id);
        }

        public IEnumerable<QuestTemplate> AvailableTemplates
        {
            get { return templates.Values.Where(t => IsAvailable(t.Id)); }
        }

        /// <summary>Por qué no se ofrece, para mostrarlo en las vistas locales.</summary>
        public IEnumerable<string> GetUnavailableReasons(string id)
        {
            List<string> reasons;
            // Graph reasons are always listed before reference reasons.
            if (graphProblems.TryGetValue(id, out reasons)) foreach (string s in reasons) yield return s;
            if (referenceProblems.TryGetValue(id, out reasons)) foreach (string s in reasons) yield return s;
        }

        /// <param name="catalog">
        /// null si todavía no se puede validar referencias. En ese caso solo queda
        /// validado el grafo.
        /// </param>
        public void Reload(IEnumerable<PackSource> sources, ContentLoadSettings settings, IGameCatalog catalog)
        {
            List<ContentIssue> newIssues = new List<ContentIssue>();
            List<LoadedPack> loaded = ContentLoader.LoadAll(sources, settings, newIssues);

            // Mezcla en orden = orden de carga. Si dos packs traen un quest con el mismo id,
            // gana el que se cargó primero y el segundo se rechaza entero: mezclar medio
            // pack rompería sus relaciones.
            Dictionary<string, QuestTemplate> merged = new Dictionary<string, QuestTemplate>(StringComparer.Ordinal);
            List<LoadedPack> accepted = new List<LoadedPack>();
            foreach (LoadedPack loadedPack in loaded)
            {
                // Clashes are checked only against packs accepted earlier. Within one pack, a
                // repeated quest id is not reported, and the later entry overwrites the earlier
                // one at the merge below.
                List<string> clashes = loadedPack.Pack.Quests.Select(q => q.Id).Where(merged.ContainsKey).ToList();
                if (clashes.Count > 0)
                {
                    // This issue is keyed by file name, while the opportunity warnings further
                    // down use the pack id.
                    newIssues.Add(new ContentIssue(IssueSeverity.Error, Path.GetFileName(loadedPack.FilePath), "quests",
                        "Pack '" + loadedPack.Pack.PackId + "' rejected: quest ids already defined by another pack: " + string.Join(", ", clashes) + "."));
                    continue;
                }
                foreach (QuestTemplate q in loadedPack.Pack.Quests) merged[q.Id] = q;
                accepted.Add(loadedPack);
            }

            // Oportunidades: mismo criterio, las que chocan se avisan y no se cargan.
            Dictionary<string, OpportunityDefinition> mergedOpportunities = new Dictionary<string, OpportunityDefinition>(StringComparer.Ordinal);
            // Only accepted packs contribute opportunities, so a rejected pack's places never
            // load. The first accepted pack to define an id keeps it.
            foreach (LoadedPack loadedPack in accepted)
            {
                foreach (OpportunityDefinition o in loadedPack.Pack.Opportunities)
                {
                    if (mergedOpportunities.ContainsKey(o.Id))
                    {
                        newIssues.Add(new ContentIssue(IssueSeverity.Warning, Path.GetFileName(loadedPack.FilePath), "opportunities",
                            "Opportunity '" + o.Id + "' ignored: already defined by pack '" + mergedOpportunities[o.Id].PackId + "'."));
                        continue;
                    }
                    mergedOpportunities[o.Id] = o;
                }
            }

            // Toda oportunidad con misión debe apuntar a una que exista y sea siteOnly.
            // Si no, se avisa y el lugar solo se registra.
            foreach (OpportunityDefinition o in mergedOpportunities.Values.Where(o => o.Quest != null))
            {
                QuestTemplate t;
                // TryGetValue leaves t null on a miss, which is what selects "does not exist" in
                // the message.
                if (!merged.TryGetValue(o.Quest, out t) || !t.SiteOnly)
                {
                    newIssues.Add(new ContentIssue(IssueSeverity.Warning, o.PackId, "opportunities",
                        "Opportunity '" + o.Id + "': quest '" + o.Quest + "' " + (t == null ? "does not exist" : "is not siteOnly") + "; the place will only be recorded."));
                    o.Quest = null;   // avisado una vez, no se repite cada vez que se ve el lugar.
                }
            }

            Dictionary<string, List<string>> problems = ContentValidator.ValidateUnlockGraph(merged);

            // Un ReachSite solo es alcanzable si existe ALGUNA oportunidad de ese target.
            // Si no, la misión se marca con un problema y no se ofrece.
            foreach (QuestTemplate t in merged.Values)
            {
                foreach (ObjectiveDefinition o in t.Stages.Where(s => s != null && s.Objectives != null).SelectMany(s => s.Objectives)
                                                          .Where(o => o != null && o.Type == ObjectiveType.ReachSite && !mergedOpportunities.ContainsKey(o.Target ?? string.Empty)))
                {
                    List<string> list;
                    // ReachSite problems are added to the graph results, so they surface through
                    // graphProblems and block the quest in IsAvailable.
                    if (!problems.TryGetValue(t.Id, out list)) problems[t.Id] = list = new List<string>();
                    list.Add("ReachSite '" + o.Target + "': no place opportunity with that id");
                }
            }

            Dictionary<string, List<string>> refProblems = ContentValidator.ValidateReferences(merged.Values, catalog);

            // Every result is built in locals and swapped in only here, so an exception anywhere
            // above leaves the previous catalogue, problems and issues untouched.
            templates = merged;
            opportunities = mergedOpportunities;
            packs = accepted;
            issues = newIssues;
            graphProblems = problems;
            referenceProblems = refProblems;
            // Reference problems are computed even with a null or unready catalog. This flag is
            // what tells callers whether those results can be relied on.
            ReferencesValidated = catalog != null && catalog.IsReady;
            if (Changed != null) Changed();
        }

        /// <summary>Re-valida solo referencias (p. ej. al terminar de arrancar Valheim).</summary>
        public void RevalidateReferences(IGameCatalog catalog)
        {
            // Graph problems, templates and opportunities stay as the last Reload left them; only
            // reference results are replaced.
            referenceProblems = ContentValidator.ValidateReferences(templates.Values, catalog);
            ReferencesValidated = catalog != null && catalog.IsReady;
            if (Changed != null) Changed();
        }
    }
}
