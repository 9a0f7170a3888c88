/*
 * Provides the helpers shared by both test classes. A shortcut prefixes an expression with
 * "Resultat = ", runs it and returns the result as text. Two contexts are also defined.
 * ContexteDossierTest hands ContexteDossierBase an in-memory dossier row and a two-row currency
 * table through its overridden loaders. ContexteTest answers member and free-information lookups
 * from dictionaries that tests fill in their initializers.
 */
using System.Data;

// FonctionsStandard.FournisseurDevises est statique : les tests ne tournent pas en parallèle.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BRALAVO.Formules.Tests;

/// <summary>
/// Both test classes import this with using static. Any exception from parsing or evaluation passes
/// straight through to the caller, and the Assert.Throws checks depend on that.
/// </summary>
internal static class Aides
{
    /// <summary>Exécute <c>Resultat = expression</c> et rend le résultat en texte.</summary>
    public static string Resultat(string expression, IContexteFormule contexte = null)
        => FormuleEvaluateur.Executer("Resultat = " + expression, contexte).Resultat.EnTexte();
}

/// <summary>Contexte Dossier sur des tables P_DOSSIER / P_DEVISE en mémoire.</summary>
internal sealed class ContexteDossierTest : ContexteDossierBase
{
    /// <summary>
    /// Columns added without a type hold strings. Rows.Add fills the values in column order.
    /// CG_NumCompte is an extra column that formulas can still read as Dossier.CG_NumCompte.
    /// </summary>
    protected override DataRow ChargerDossier()
    {
        DataTable table = new DataTable("P_DOSSIER");
        foreach (string colonne in new[] { "D_RaisonSoc", "D_Ville", "D_Siret", "CG_NumCompte" })
            table.Columns.Add(colonne);
        table.Columns.Add("D_DateClot", typeof(DateTime));
        // The values 1 and 2 match cbIndice rows in P_DEVISE, so Dossier.Devise resolves to "Euro"
        // and Dossier.DeviseEquiv to "Dollar US".
        table.Columns.Add("N_DeviseCompte", typeof(short));
        table.Columns.Add("N_DeviseEquival", typeof(short));
        return table.Rows.Add("Société Test", "Lyon", "12345678900012", "401000", new DateTime(2026, 12, 31), 1, 2);
    }

    protected override DataTable ChargerDevises()
    {
        DataTable table = new DataTable("P_DEVISE");
        // Only indices 1 and 2 exist. The tests expect index 9 to give an empty intitule, and
        // CVDeviseLettre falls back to the account currency for it.
        table.Columns.Add("cbIndice", typeof(short));
        foreach (string colonne in new[] { "D_Intitule", "D_Monnaie", "D_SousMonnaie", "D_Sigle", "D_CodeISO", "D_Format" })
            table.Columns.Add(colonne);
        table.Columns.Add("D_Cours", typeof(decimal));
        // The two formats use opposite separators. The euro uses a dot for thousands and a comma
        // for decimals, and the dollar uses the reverse.
        table.Rows.Add(1, "Euro", "Euro", "Centime", "€", "EUR", "#.##0,00", 1m);
        table.Rows.Add(2, "Dollar US", "Dollar", "Cent", "$", "USD", "#,##0.00", 1.08m);
        return table;
    }
}

/// <summary>Contexte minimal : membres <c>objet.membre</c> et informations libres par position.</summary>
internal sealed class ContexteTest : IContexteFormule
{
    /// <summary>
    /// Keys are "objet.membre" and match case-insensitively, so "ligne.quantite" finds
    /// "Ligne.Quantite".
    /// </summary>
    public Dictionary<string, ValeurFormule> Membres { get; } = new(StringComparer.OrdinalIgnoreCase);

    public Dictionary<int, (string Intitule, ValeurFormule Valeur)> InfoLibres { get; } = new();

    public string NomObjet => "Ligne";

    public string Table => "F_DOCLIGNE";

    /// <summary>
    /// The call arguments are ignored, and a key missing from Membres returns false.
    /// </summary>
    public bool TryResoudre(string objet, string membre, IReadOnlyList<ValeurFormule> args, out ValeurFormule valeur)
        => Membres.TryGetValue(objet + "." + membre, out valeur);

    public bool TryInfoLibValeur(int position, out ValeurFormule valeur)
    {
        // On a miss, info is the default tuple, so the out value is meaningless and only the false
        // return counts.
        bool trouve = InfoLibres.TryGetValue(position, out var info);
        valeur = info.Valeur;
        return trouve;
    }

    public bool TryInfoLibIntitule(int position, out ValeurFormule valeur)
    {
        bool trouve = InfoLibres.TryGetValue(position, out var info);
        valeur = ValeurFormule.DeTexte(info.Intitule);
        return trouve;
    }
}
