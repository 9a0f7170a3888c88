/*
 * Chains formula contexts so that a member lookup goes first to the principal context, then to
 * each linked context in constructor order, stopping at the first that resolves it. Object name,
 * table and free-information lookups come from the principal alone.
 */
using System.Collections.Generic;

namespace BRALAVO.Formules;

/// <summary>
/// Combinaison de plusieurs contextes de formule : l'objet principal a priorité, les objets liés
/// sont interrogés à défaut.
/// </summary>
public sealed class ContexteComposite : IContexteFormule
{
    private readonly IContexteFormule _principal;
    private readonly List<IContexteFormule> _lies;

    public string NomObjet => _principal.NomObjet;

    public string Table => _principal.Table;

    public ContexteComposite(IContexteFormule principal, params IContexteFormule[] lies)
    {
        _principal = principal ?? throw new System.ArgumentNullException(nameof(principal));
        _lies = new List<IContexteFormule>();

        // Null linked contexts are dropped here so the lookup loop never tests for them; a null
        // array simply gives no linked contexts.
        if (lies != null)
        {
            foreach (var l in lies)
            {
                if (l != null)
                    _lies.Add(l);
            }
        }
    }

    public bool TryResoudre(string objet, string membre, IReadOnlyList<ValeurFormule> args,
        out ValeurFormule valeur)
    {
        if (_principal.TryResoudre(objet, membre, args, out valeur))
            return true;

        foreach (var c in _lies)
        {
            if (c.TryResoudre(objet, membre, args, out valeur))
                return true;
        }

        // Reset because a context that returned false may still have written something into
        // valeur.
        valeur = ValeurFormule.Nulle;
        return false;
    }

    public bool TryInfoLibValeur(int position, out ValeurFormule valeur)
        => _principal.TryInfoLibValeur(position, out valeur);

    public bool TryInfoLibIntitule(int position, out ValeurFormule valeur)
        => _principal.TryInfoLibIntitule(position, out valeur);
}
