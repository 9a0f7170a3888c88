/*
 * Exemple : fait la part du programme hôte. Les tables P_DOSSIER et P_DEVISE construites ici en
 * mémoire tiennent lieu de la base de données du programme hôte.
 * Usage : formule en premier argument, ou sur l'entrée standard à défaut.
 */
using System.Data;
using BRALAVO.Formules;

ContexteDossierExemple contexte = new ContexteDossierExemple();
FonctionsStandard.FournisseurDevises = () => contexte;
string formule = args.Length > 0 ? args[0] : Console.In.ReadToEnd();
try
{
    ResultatFormule resultat = FormuleEvaluateur.Executer(formule, contexte);
    Console.WriteLine(resultat.ResultatAffecte ? "Resultat : " + resultat.Resultat.EnTexte() : "Resultat non affecté");
    foreach (string alerte in resultat.Alertes)
        Console.WriteLine("Alerte : " + alerte);
    return 0;
}
catch (FormuleException ex)
{
    Console.Error.WriteLine($"Erreur (position {ex.Position}) : {ex.Message}");
    return 1;
}

/// <summary>Contexte Dossier sur des tables P_DOSSIER / P_DEVISE en mémoire.</summary>
internal sealed class ContexteDossierExemple : ContexteDossierBase
{
    protected override DataRow ChargerDossier()
    {
        DataTable table = new DataTable("P_DOSSIER");
        foreach (string colonne in new[] { "D_RaisonSoc", "D_Adresse", "D_CodePostal", "D_Ville", "D_Pays", "D_Siret", "D_Telephone", "D_EMail" })
            table.Columns.Add(colonne, typeof(string));
        table.Columns.Add("D_DateClot", typeof(DateTime));
        table.Columns.Add("N_DeviseCompte", typeof(int));
        table.Columns.Add("N_DeviseEquival", typeof(int));
        return table.Rows.Add("Société Exemple", "12 rue des Lilas", "75011", "Paris", "France",
            "12345678900012", "01 23 45 67 89", "contact@exemple.fr", new DateTime(2026, 12, 31), 1, 2);
    }

    protected override DataTable ChargerDevises()
    {
        DataTable table = new DataTable("P_DEVISE");
        table.Columns.Add("cbIndice", typeof(int));
        foreach (string colonne in new[] { "D_Intitule", "D_Monnaie", "D_SousMonnaie", "D_Sigle", "D_CodeISO", "D_Format" })
            table.Columns.Add(colonne, typeof(string));
        table.Columns.Add("D_Cours", typeof(decimal));
        table.Rows.Add(1, "Euro", "Euro", "Centime", "€", "EUR", "#.##0,00", 1m);
        table.Rows.Add(2, "Dollar US", "Dollar", "Cent", "$", "USD", "#,##0.00", 1.08m);
        return table;
    }
}
