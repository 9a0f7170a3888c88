namespace BRALAVO.Formules;

/// <summary>
/// Langue attendue par l'utilisateur.
/// </summary>
public enum LangueLettres
{
    Francais = 0,
    BelgeFrancais = 1,
    BelgeFlamand = 2,
    Portugais = 3,
    Espagnol = 4,
    Anglais = 5,
}

/// <summary>
/// Type de jeton.
/// </summary>
public enum TypeJeton
{
    Identifiant,
    MotCle,
    Nombre,
    Chaine,
    Operateur,
    PointVirgule,
    DeuxPoints,
    ParentheseOuvrante,
    ParentheseFermante,
    AccoladeOuvrante,
    AccoladeFermante,
    Point,
    FinLigne,
    Fin,
}
