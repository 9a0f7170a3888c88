/*
 * Checks operator priority, mixed comparisons, date arithmetic, runtime error messages and the
 * spelling rules for numbers in words. xUnit builds a new instance per test, so the constructor
 * clears the static currency provider before each case. This lets CVMontantLettre fail with no
 * provider, whatever test ran earlier.
 */
using static BRALAVO.Formules.Tests.Aides;

namespace BRALAVO.Formules.Tests;

/// <summary>Règles et chemins d'erreur sur lesquels reposent les travaux.</summary>
public class ReglesTests
{
    public ReglesTests()
    {
        FonctionsStandard.FournisseurDevises = null;
    }

    /// <summary>
    /// Traces: (vrai ou faux) et faux gives Faux. 2 puis (3 puis 2) = 2^9 = 512. (-2) puis 2 = 4.
    /// 2*9+1 = 19. 7 div 2 + 7 mod 2 = 3+1 = 4. Adding 2 days to 28/02/2024 passes 29/02 and lands
    /// on 01/03/2024.
    /// </summary>
    [Theory]
    // priorités : et/ou au même niveau, puis associatif à droite, unaire plus fort que puis
    [InlineData("vrai ou faux et faux", "Faux")]
    [InlineData("non faux et faux", "Faux")]
    [InlineData("2 puis 3 puis 2", "512")]
    [InlineData("-2 puis 2", "4")]
    [InlineData("2 * 3 puis 2 + 1", "19")]
    [InlineData("7 div 2 + 7 mod 2", "4")]
    [InlineData("1 < 2 = vrai", "Vrai")]
    // comparaison de texte et de nombres
    [InlineData("\"10\" = 10", "Vrai")]
    [InlineData("\"9\" < \"10\"", "Vrai")]
    [InlineData("\"abc\" = \"ABC\"", "Vrai")]
    [InlineData("\"abc\" > 5", "Vrai")]
    // arithmétique des dates
    [InlineData("Date(28;2;2024) + 2", "01/03/2024")]
    [InlineData("Date(1;3;2024) - 1", "29/02/2024")]
    [InlineData("Date(1;3;2024) - Date(1;2;2024)", "29")]
    public void Expressions(string expression, string attendu)
    {
        Assert.Equal(attendu, Resultat(expression));
    }

    /// <summary>
    /// The 300000-iteration loop passes an instruction limit rather than finishing.
    /// CVNDate(31042024) reads as 31 April, which is invalid like 30 February.
    /// </summary>
    [Theory]
    [InlineData("Resultat = 1 / 0", typeof(FormuleException), "Division par zéro")]
    [InlineData("Resultat = 1 div 0", typeof(FormuleException), "Division entière par zéro")]
    [InlineData("Resultat = 1 mod 0", typeof(FormuleException), "Modulo par zéro")]
    [InlineData("Pour i = 1 jusque 300000 x = i FinPour", typeof(FormuleException), "trop d'instructions")]
    [InlineData("Resultat = Gauche(\"a\")", typeof(FormuleException), "attend 2 argument")]
    [InlineData("Resultat = CVText(1; 2; 3)", typeof(FormuleException), "attend 1 ou 2 argument")]
    [InlineData("Resultat = Inconnue(1)", typeof(FormuleIdentifiantException), "Fonction inconnue")]
    [InlineData("Resultat = Dossier.Inconnu", typeof(FormuleIdentifiantException), "Identifiant inconnu")]
    [InlineData("Resultat = CVValeurLettre(1; Portugais)", typeof(FormuleException), "n'est pas supportée")]
    [InlineData("Resultat = CVMontantLettre(1)", typeof(FormuleException), "aucun fournisseur de devises")]
    [InlineData("Resultat = Date(30; 2; 2024)", typeof(FormuleException), "Date invalide")]
    [InlineData("Resultat = CVNDate(31042024)", typeof(FormuleException), "Date invalide")]
    public void Erreurs_d_execution(string formule, Type type, string message)
    {
        // Messages are matched with Contains, so each expected text only needs to be a substring.
        Exception erreur = Assert.Throws(type, () => FormuleEvaluateur.Executer(formule, new ContexteDossierTest()));
        Assert.Contains(message, erreur.Message);
    }

    /// <summary>
    /// French rules shown: "et" appears in 71, 80 and 200 take a plural s while 91 and 201 do not,
    /// and 1.995 rounds to "Deux". Belgian French gives 71 as "Septante et un", and English joins
    /// 2005 without "and".
    /// </summary>
    [Theory]
    [InlineData(71, LangueLettres.Francais, "Soixante et onze")]
    [InlineData(80, LangueLettres.Francais, "Quatre-vingts")]
    [InlineData(91, LangueLettres.Francais, "Quatre-vingt-onze")]
    [InlineData(200, LangueLettres.Francais, "Deux cents")]
    [InlineData(201, LangueLettres.Francais, "Deux cent un")]
    [InlineData(1000005, LangueLettres.Francais, "Un million cinq")]
    [InlineData(1.995, LangueLettres.Francais, "Deux")]
    [InlineData(71, LangueLettres.BelgeFrancais, "Septante et un")]
    [InlineData(2005, LangueLettres.Anglais, "Two thousand five")]
    public void Regles_d_ecriture_en_lettres(double valeur, LangueLettres langue, string attendu)
    {
        // Attribute arguments cannot be decimal, so values arrive as double and are cast here.
        Assert.Equal(attendu, MontantEnLettres.Valeur((decimal)valeur, langue));
    }
}
