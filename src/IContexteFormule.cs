namespace BRALAVO.Formules;

/// <summary>
/// Résout les identifiants et les champs libres lors de l'évaluation.
/// </summary>
public interface IContexteFormule
{
    /// <summary>Nom d'objet du contexte.</summary>
    string NomObjet { get; }

    /// <summary>Table (ou vue) de l'objet, optionnelle.</summary>
    string? Table { get; }

    /// <summary>
    /// Résout une référence d'objet : <c>objet.champ</c> ou <c>objet.champ(indice)</c>.
    /// </summary>
    bool TryResoudre(string objet, string membre, IReadOnlyList<ValeurFormule> args, out ValeurFormule? valeur);

    /// <summary>Résout la valeur du champ libre à la position donnée.</summary>
    bool TryInfoLibValeur(int position, out ValeurFormule? valeur);

    /// <summary>Résout l'intitulé du champ libre à la position donnée.</summary>
    bool TryInfoLibIntitule(int position, out ValeurFormule? valeur);
}

/// <summary>
/// Fournit les infos devises.
/// </summary>
public interface IFournisseurDevises
{
    int NumeroDeviseTenueCompte { get; }

    bool TryDevise(int numero, out InfosDevise? devise);
}
