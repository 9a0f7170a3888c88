/*
 * Resolves formula members of the Dossier and OptDossier objects from one company row and a table
 * of currency rows, both supplied by subclasses through ChargerDossier and ChargerDevises.
 * TryResoudre dispatches on the object name. Dossier members go through an alias switch or a
 * direct column read. OptDossier members ending in "devise" read fields of a currency chosen by
 * number. Each loader runs on first need and its result stays cached for the life of the instance,
 * and loader failures are rethrown as FormuleException.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;

namespace BRALAVO.Formules;

/// <summary>
/// Socle partagé des contextes exposant l'objet <c>Dossier</c> : paramètres société
/// (<c>Dossier.RaisonSociale</c>, <c>Dossier.Ville</c>…) et devises (<c>Dossier.Devise</c>,
/// <c>OptDossier.IntituleDevise(n)</c>…).
/// Les lignes <c>P_DOSSIER</c> / <c>P_DEVISE</c> sont chargées au plus une fois, de façon paresseuse,
/// par instance de contexte.
/// </summary>
public abstract class ContexteDossierBase : IContexteFormule, IFournisseurDevises
{
    private DataRow _dossier;
    /// <summary>
    /// Kept apart from _dossier because ChargerDossier may return null; without the flag a missing
    /// row would be reloaded on every lookup. It is set only after a successful load, so a loader
    /// exception leaves it false and the next call retries.
    /// </summary>
    private bool _dossierCharge;
    /// <summary>
    /// Null until Devises first runs, then the currency rows keyed by their cbIndice number.
    /// </summary>
    private Dictionary<int, DataRow> _devises;

    /// <summary>
    /// Ligne <c>P_DOSSIER</c> (dossier courant), ou <c>null</c> si absente.
    /// </summary>
    protected abstract DataRow ChargerDossier();

    /// <summary>
    /// Toutes les lignes <c>P_DEVISE</c>.
    /// </summary>
    protected abstract DataTable ChargerDevises();

    public string NomObjet => "Dossier";

    public string Table => "P_DOSSIER";

    public bool TryInfoLibValeur(int position, out ValeurFormule valeur)
    {
        // Cet objet ne porte pas d'informations libres.
        valeur = ValeurFormule.Nulle;
        return false;
    }

    public bool TryInfoLibIntitule(int position, out ValeurFormule valeur)
    {
        valeur = ValeurFormule.Nulle;
        return false;
    }

    /// <summary>
    /// Empty object or member names resolve nothing, and any object other than OptDossier or
    /// Dossier returns false so a composite context can try its other contexts.
    /// </summary>
    public bool TryResoudre(string objet, string membre, IReadOnlyList<ValeurFormule> args,
        out ValeurFormule valeur)
    {
        valeur = ValeurFormule.Nulle;

        if (string.IsNullOrEmpty(objet) || string.IsNullOrEmpty(membre))
            return false;

        if (string.Equals(objet, "OptDossier", StringComparison.OrdinalIgnoreCase))
            return ResoudreOptDossier(membre, args, out valeur);

        return string.Equals(objet, "Dossier", StringComparison.OrdinalIgnoreCase)
            && ResoudreDossier(membre, out valeur);
    }

    /// <summary>
    /// <c>Dossier.XXX</c> : les intitulés (<c>RaisonSociale</c>, <c>Ville</c>…) sont remappés vers
    /// les colonnes <c>D_XXX</c>, les autres membres <c>D_…</c>/<c>N_…</c>/<c>CG_…</c> lisent
    /// directement la colonne homonyme de <c>P_DOSSIER</c>.
    /// </summary>
    private bool ResoudreDossier(string membre, out ValeurFormule valeur)
    {
        valeur = ValeurFormule.Nulle;

        // Lower-casing once makes every alias case-insensitive, so "RaisonSociale", "RAISONSOC"
        // and "nom" all read D_RaisonSoc. A matched case returns from the switch even when its
        // column is missing; only unlisted members reach the prefix test.
        switch (membre.ToLowerInvariant())
        {
            // Raison sociale
            case "raisonsociale":
            case "raisonsoc":
            case "intitule":
            case "nom":
            case "societe":
                return TryColonne("D_RaisonSoc", out valeur);

            // Profession
            case "profession":
                return TryColonne("D_Profession", out valeur);

            // Adresse
            case "adresse":
                return TryColonne("D_Adresse", out valeur);
            case "complement":
                return TryColonne("D_Complement", out valeur);
            case "codepostal":
                return TryColonne("D_CodePostal", out valeur);
            case "ville":
                return TryColonne("D_Ville", out valeur);
            case "coderegion":
            case "region":
                return TryColonne("D_CodeRegion", out valeur);
            case "pays":
                return TryColonne("D_Pays", out valeur);

            // Divers
            case "commentaire":
                return TryColonne("D_Commentaire", out valeur);
            case "siret":
                return TryColonne("D_Siret", out valeur);
            case "ape":
            case "codeape":
                return TryColonne("D_Ape", out valeur);
            case "numerotva":
            case "tva":
            case "identifiant":
                return TryColonne("D_Identifiant", out valeur);
            case "telephone":
                return TryColonne("D_Telephone", out valeur);
            case "telecopie":
            case "fax":
                return TryColonne("D_Telecopie", out valeur);
            case "email":
                return TryColonne("D_EMail", out valeur);
            case "site":
                return TryColonne("D_Site", out valeur);
            case "dateclot":
            case "datecloture":
                return TryColonne("D_DateClot", out valeur);

            // Devises
            case "numerodevise":
            case "devisetenuecompte":
                // Always true, even without a dossier row or column, because LireEntier then
                // yields 0.
                valeur = ValeurFormule.DeNombre(NumeroDeviseTenueCompte);
                return true;
            case "numerodeviseequiv":
            case "numerodeviseequivalence":
                valeur = ValeurFormule.DeNombre(NumeroDeviseEquivalence);
                return true;

            // Intitulé de la devise tenue en compte / d'équivalence ; une devise introuvable
            // vaut chaîne vide, pas une erreur.
            case "devise":
                // Unlike most members this always succeeds, giving empty text when the number is
                // 0, negative or unknown, or when the row has neither intitulé nor monnaie.
                valeur = TryDevise(NumeroDeviseTenueCompte, out var deviseCompte)
                    ? ValeurFormule.DeTexte(deviseCompte.Intitule)
                    : ValeurFormule.DeTexte(string.Empty);
                return true;
            case "deviseequiv":
            case "deviseequivalence":
                if (TryDevise(NumeroDeviseEquivalence, out var deviseEquiv))
                {
                    valeur = ValeurFormule.DeTexte(deviseEquiv.Intitule);
                    return true;
                }

                // When no currency matches the equivalence number, the D_DeviseEq column of the
                // dossier row is tried before settling on empty text.
                if (TryColonne("D_DeviseEq", out valeur))
                    return true;

                valeur = ValeurFormule.DeTexte(string.Empty);
                return true;
        }

        // A member outside the alias list that starts with D_, N_ or CG_ in any case is read as
        // the P_DOSSIER column of that name, and fails if no such column exists.
        if (membre.StartsWith("D_", StringComparison.OrdinalIgnoreCase)
            || membre.StartsWith("N_", StringComparison.OrdinalIgnoreCase)
            || membre.StartsWith("CG_", StringComparison.OrdinalIgnoreCase))
        {
            return TryColonne(membre, out valeur);
        }

        return false;
    }

    /// <summary>
    /// <c>OptDossier.XXXDevise(NumDevise)</c> : champs d'une devise de <c>P_DEVISE</c> identifiée
    /// par son numéro (le paramètre est optionnel, défaut = devise tenue en compte).
    /// </summary>
    private bool ResoudreOptDossier(string membre, IReadOnlyList<ValeurFormule> args, out ValeurFormule valeur)
    {
        valeur = ValeurFormule.Nulle;

        string champ = membre.ToLowerInvariant();
        // A bare "devise" passes this test but falls to the default case and returns false.
        if (!champ.EndsWith("devise", StringComparison.Ordinal))
            return false;

        // Le paramètre optionnel peut être n'importe quelle expression numérique ; sans
        // paramètre, la devise tenue en compte est utilisée.
        int numDevise = args != null && args.Count > 0
            ? NumeroDepuis(args[0])
            : NumeroDeviseTenueCompte;

        // Example: OptDossier.CoursDevise(2.9) truncates the argument to 2 and looks up currency
        // 2, while with no argument N_DeviseCompte is used. The lookup runs before the field name
        // is checked, so an unknown field still loads the currencies.
        bool trouvee = TryDevise(numDevise, out var devise);

        // Each known field answers true even when no currency was found, with empty text or a rate
        // of 0, so a missing currency never makes a formula fail.
        switch (champ)
        {
            case "intituledevise":
                valeur = ValeurFormule.DeTexte(trouvee ? devise.Intitule : string.Empty);
                return true;
            case "coursdevise":
                valeur = ValeurFormule.DeNombre(trouvee ? devise.Cours : 0m);
                return true;
            case "sigledevise":
                valeur = ValeurFormule.DeTexte(trouvee ? devise.Sigle : string.Empty);
                return true;
            case "codeisodevise":
                valeur = ValeurFormule.DeTexte(trouvee ? devise.CodeISO : string.Empty);
                return true;
            case "monnaiedevise":
                valeur = ValeurFormule.DeTexte(trouvee ? devise.Monnaie : string.Empty);
                return true;
            case "sousmonnaiedevise":
                valeur = ValeurFormule.DeTexte(trouvee ? devise.SousMonnaie : string.Empty);
                return true;
            case "formatdevise":
                valeur = ValeurFormule.DeTexte(trouvee ? devise.Format : string.Empty);
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Truncates toward zero, so 3.7 gives 3 and -1.5 gives -1. A value EnNombre rejects gives 0,
    /// which TryDevise treats as not found.
    /// </summary>
    private static int NumeroDepuis(ValeurFormule v)
    {
        try
        {
            return (int)decimal.Truncate(v.EnNombre());
        }
        catch (FormuleException)
        {
            return 0;
        }
    }

    /// <summary><c>Dossier.NumeroDeviseTenueCompte</c> (<c>P_DOSSIER.N_DeviseCompte</c>).</summary>
    public int NumeroDeviseTenueCompte => LireEntier("N_DeviseCompte");

    /// <summary><c>Dossier.NumeroDeviseEquivalence</c> (<c>P_DOSSIER.N_DeviseEquival</c>).</summary>
    public int NumeroDeviseEquivalence => LireEntier("N_DeviseEquival");

    /// <summary>
    /// Fiche devise <c>P_DEVISE</c> de numéro <paramref name="numero"/> (<c>cbIndice</c>) ; faux si
    /// aucune fiche ne correspond ou si la fiche n'a ni intitulé ni monnaie.
    /// </summary>
    public bool TryDevise(int numero, out InfosDevise devise)
    {
        devise = new InfosDevise();
        if (numero <= 0)
            return false;

        if (!Devises().TryGetValue(numero, out var row))
            return false;

        devise = new InfosDevise
        {
            Numero = numero,
            Intitule = Texte(row, "D_Intitule"),
            Monnaie = Texte(row, "D_Monnaie"),
            SousMonnaie = Texte(row, "D_SousMonnaie"),
            Sigle = Texte(row, "D_Sigle"),
            CodeISO = Texte(row, "D_CodeISO"),
            Format = Texte(row, "D_Format"),
            Cours = Nombre(row, "D_Cours"),
        };
        // The out value keeps the row's fields even when this returns false for a row with neither
        // intitulé nor monnaie, so callers must go by the return value.
        return devise.Intitule.Length > 0 || devise.Monnaie.Length > 0;
    }

    private DataRow Dossier()
    {
        if (_dossierCharge)
            return _dossier;

        try
        {
            _dossier = ChargerDossier();
            _dossierCharge = true;
        }
        catch (Exception ex)
        {
            throw new FormuleException($"Lecture impossible des paramètres société (P_DOSSIER) : {ex.Message}", -1);
        }

        return _dossier;
    }

    private Dictionary<int, DataRow> Devises()
    {
        if (_devises != null)
            return _devises;

        var dictionnaire = new Dictionary<int, DataRow>();
        try
        {
            DataTable devisesChargees = ChargerDevises();
            // A null table, or one lacking cbIndice, gives an empty dictionary that is still
            // cached, so later lookups fail without reloading.
            if (devisesChargees != null && devisesChargees.Columns.Contains("cbIndice"))
            {
                foreach (DataRow row in devisesChargees.Rows)
                {
                    int numero = (int)Nombre(row, "cbIndice");
                    // Numbers of 0 or below are skipped, and for a repeated number the first row
                    // read wins.
                    if (numero > 0 && !dictionnaire.ContainsKey(numero))
                        dictionnaire[numero] = row;
                }
            }
        }
        catch (Exception ex)
        {
            throw new FormuleException($"Lecture impossible des devises (P_DEVISE) : {ex.Message}", -1);
        }

        // Assigned only after the loop succeeds, so a failed load leaves the cache null and the
        // next lookup retries.
        _devises = dictionnaire;
        return dictionnaire;
    }

    private bool TryColonne(string colonne, out ValeurFormule valeur)
    {
        valeur = ValeurFormule.Nulle;
        var dossier = Dossier();
        // A missing row or column reports false, but a DBNull cell is passed on to DeObjet rather
        // than treated as absent.
        if (dossier == null || !dossier.Table.Columns.Contains(colonne))
            return false;

        valeur = ValeurFormule.DeObjet(dossier[colonne]);
        return true;
    }

    private int LireEntier(string colonne)
    {
        var dossier = Dossier();
        if (dossier == null || !dossier.Table.Columns.Contains(colonne))
            return 0;

        // Goes through Nombre, so DBNull or unconvertible cells give 0, and the decimal is
        // truncated to an int.
        return (int)Nombre(dossier, colonne);
    }

    private static string Texte(DataRow row, string colonne)
    {
        if (!row.Table.Columns.Contains(colonne) || row[colonne] == DBNull.Value)
            return string.Empty;

        return (Convert.ToString(row[colonne], CultureInfo.InvariantCulture) ?? string.Empty).Trim();
    }

    private static decimal Nombre(DataRow row, string colonne)
    {
        if (!row.Table.Columns.Contains(colonne) || row[colonne] == DBNull.Value)
            return 0;

        try
        {
            // Any conversion failure, such as non-numeric text, reads as 0, the same as a missing
            // column or DBNull.
            return Convert.ToDecimal(row[colonne], CultureInfo.InvariantCulture);
        }
        catch (Exception)
        {
            return 0;
        }
    }
}
