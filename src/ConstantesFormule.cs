/*
 * Maps constant names, compared without regard to case, to fixed formula values. Document,
 * stock-movement, third-party and resource kinds map to numbers. Font styles, print colours and
 * document languages map to text. Callers read the table only through TryObtenir, and that one
 * static dictionary is built once when the class is first used.
 */
using System;
using System.Collections.Generic;

namespace BRALAVO.Formules;

/// <summary>
/// Constantes nommées utilisables dans les formules, pour celles résolues hors du contexte
/// courant ("Objet.Membre").
/// </summary>
public static class ConstantesFormule
{
    /// <summary>
    /// Entries are added through the indexer initializer, so a key repeated under any casing would
    /// silently replace the earlier entry rather than throw. Several names share a number across
    /// groups: Devis, Vente, Ventes and Machine all give 0, so a formula gets the same value
    /// whichever of them it uses.
    /// </summary>
    private static readonly Dictionary<string, ValeurFormule> _constantes = new(StringComparer.OrdinalIgnoreCase)
    {
        // Type de document
        ["Devis"] = ValeurFormule.DeNombre(0),
        ["BonCommandeClient"] = ValeurFormule.DeNombre(1),
        ["PreparationLivraison"] = ValeurFormule.DeNombre(2),
        ["BonLivraison"] = ValeurFormule.DeNombre(3),
        ["BonRetour"] = ValeurFormule.DeNombre(4),
        ["BonAvoirFinancier"] = ValeurFormule.DeNombre(5),
        ["FactureClient"] = ValeurFormule.DeNombre(6),
        ["FactureComptabilisee"] = ValeurFormule.DeNombre(7),
        ["ArchiveClient"] = ValeurFormule.DeNombre(8),
        ["BonCommandeFrs"] = ValeurFormule.DeNombre(11),
        ["PreparationReception"] = ValeurFormule.DeNombre(12),
        ["BonReception"] = ValeurFormule.DeNombre(13),
        ["BonRetourFrs"] = ValeurFormule.DeNombre(14),
        ["BonAvoirFinancierFrs"] = ValeurFormule.DeNombre(15),
        ["FactureFrs"] = ValeurFormule.DeNombre(16),

        // Type de mouvement de stock
        ["MouvementEntree"] = ValeurFormule.DeNombre(21),
        ["MouvementSortie"] = ValeurFormule.DeNombre(22),
        ["Depreciation"] = ValeurFormule.DeNombre(23),

        ["Ticket"] = ValeurFormule.DeNombre(30),

        // Type de tiers
        ["Vente"] = ValeurFormule.DeNombre(0),
        ["Achat"] = ValeurFormule.DeNombre(1),

        ["Ventes"] = ValeurFormule.DeNombre(0),
        ["Achats"] = ValeurFormule.DeNombre(1),
        ["LesDeux"] = ValeurFormule.DeNombre(2),

        // Type de ressource
        ["Machine"] = ValeurFormule.DeNombre(0),
        ["Personnel"] = ValeurFormule.DeNombre(1),
        ["Outil"] = ValeurFormule.DeNombre(2),
        ["Central"] = ValeurFormule.DeNombre(3),

        // Style de police
        ["Normal"] = ValeurFormule.DeTexte("Normal"),
        ["Gras"] = ValeurFormule.DeTexte("Gras"),
        ["Italique"] = ValeurFormule.DeTexte("Italique"),
        ["Souligne"] = ValeurFormule.DeTexte("Souligne"),
        ["Barre"] = ValeurFormule.DeTexte("Barre"),

        // Couleur d'impression
        ["Noir"] = ValeurFormule.DeTexte("Noir"),
        ["Blanc"] = ValeurFormule.DeTexte("Blanc"),
        ["Rouge"] = ValeurFormule.DeTexte("Rouge"),
        ["Vert"] = ValeurFormule.DeTexte("Vert"),
        ["Bleu"] = ValeurFormule.DeTexte("Bleu"),
        ["Jaune"] = ValeurFormule.DeTexte("Jaune"),
        ["Cyan"] = ValeurFormule.DeTexte("Cyan"),
        ["Magenta"] = ValeurFormule.DeTexte("Magenta"),
        ["Gris"] = ValeurFormule.DeTexte("Gris"),

        // Langue des documents
        ["Francais"] = ValeurFormule.DeTexte("Francais"),
        ["BelgeFrancais"] = ValeurFormule.DeTexte("BelgeFrancais"),
        ["BelgeFlamand"] = ValeurFormule.DeTexte("BelgeFlamand"),
        ["Portugais"] = ValeurFormule.DeTexte("Portugais"),
        ["Espagnol"] = ValeurFormule.DeTexte("Espagnol"),
        ["Anglais"] = ValeurFormule.DeTexte("Anglais"),
    };

    /// <summary>
    /// Valeur de la constante <paramref name="nom"/> (insensible à la casse), si elle est connue.
    /// </summary>
    public static bool TryObtenir(string nom, out ValeurFormule valeur)
    {
        // A null name is looked up as an empty key instead of letting TryGetValue throw, so it
        // just reports false; "gras" and "GRAS" both return the text value "Gras".
        return _constantes.TryGetValue(nom ?? string.Empty, out valeur);
    }
}
