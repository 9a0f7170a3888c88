/*
 * Exercises each feature of the formula library. The lexer and parser are checked directly on
 * token lists, instruction trees and error positions. The evaluator is driven with no context, a
 * dossier context, ContexteTest instances or a composite of them. Nombres_et_montants_en_lettres
 * assigns the static currency provider and leaves it set. ReglesTests clears that provider in its
 * constructor, which is why tests must not run in parallel.
 */
using static BRALAVO.Formules.Tests.Aides;

namespace BRALAVO.Formules.Tests;

/// <summary>Un test par travail de la bibliothèque.</summary>
public class FormulesTests
{
    [Fact]
    public void Executer_formule_complete()
    {
        // Trace: x is 2, so y is "grand". The Suivant block takes the x = 2 branch, which sets z
        // to "deux" and records one alert. The first loop gives s = 1+2+3+4 = 10. The second loop
        // counts down from 3 to 1, so t is "321". The formatting line is accepted even though the
        // context is null.
        const string formule = """
            x = 2
            si x > 1 alors
              y = "grand"
            sinon
              y = "petit"
            finsi
            Suivant
              x = 1 : z = "un"
              x = 2 : {
                z = "deux"
                Alerte("branche " & z)
              }
              autre : z = "autre"
            FinSuivant
            s = 0
            Pour i = 1 jusque 4
              s = s + i
            FinPour
            t = ""
            Pour i = 3 jusque 1
              t = t & i
            FinPour
            Ligne.Style = Gras
            Resultat = y & " " & z & " " & s & " " & t
            """;

        ResultatFormule resultat = FormuleEvaluateur.Executer(formule, null);

        Assert.True(resultat.ResultatAffecte);
        Assert.Equal("grand deux 10 321", resultat.Resultat.EnTexte());
        Assert.Equal(new[] { "branche deux" }, resultat.Alertes);
        // A formula that never assigns Resultat reports ResultatAffecte as false.
        Assert.False(FormuleEvaluateur.Executer("x = 1", null).ResultatAffecte);
    }

    [Fact]
    public void Analyser_donne_l_arbre_des_instructions()
    {
        // The newline separates the two top-level instructions. Alerte(i) on its own becomes an
        // expression instruction.
        ProgrammeFormule programme = FormuleParser.Analyser(
            "si a alors Ligne.Style = Gras sinon b = 1 finsi\nPour i = 1 jusque 2 Alerte(i) FinPour");

        Assert.Equal(2, programme.Instructions.Count);
        InstrSi si = Assert.IsType<InstrSi>(programme.Instructions[0]);
        Assert.IsType<InstrMiseEnForme>(Assert.Single(si.Alors));
        Assert.IsType<InstrAffectation>(Assert.Single(si.Sinon));
        InstrPour pour = Assert.IsType<InstrPour>(programme.Instructions[1]);
        Assert.IsType<InstrExpression>(Assert.Single(pour.Corps));
    }

    /// <summary>
    /// Positions are zero-based character offsets. In "x = 2 * )" the ')' sits at offset 8, and the
    /// unclosed string is reported at its opening quote, offset 4. The missing finsi is reported at
    /// 16, the length of the input, meaning end of text. The stray '}' and the unknown '#' are both
    /// at offset 6.
    /// </summary>
    [Theory]
    [InlineData("x = 2 * )", 8)]
    [InlineData("x = \"abc", 4)]
    [InlineData("si x alors y = 1", 16)]
    [InlineData("x = 1 }", 6)]
    [InlineData("x = 1 # 2", 6)]
    public void Formule_mal_formee_donne_la_position(string formule, int position)
    {
        Assert.Equal(position, Assert.Throws<FormuleSyntaxeException>(() => FormuleParser.Analyser(formule)).Position);
    }

    [Fact]
    public void Lexer_decoupe_les_jetons()
    {
        // Trace: "1,5" between digits becomes the number 1.5, and "sinonfinsi" splits into two
        // keywords. The "// note" comment is dropped, and the newline token's text is a backslash
        // followed by n. The argument comma becomes ";" and "!=" becomes "<>". A final token with
        // empty text marks the end.
        List<Jeton> jetons = FormuleLexer.Analyser("si a alors b = 1,5 sinonfinsi // note\nf(a,b) != 2");

        Assert.Equal(new[] { "si", "a", "alors", "b", "=", "1.5", "sinon", "finsi", "\\n", "f", "(", "a", ";", "b", ")", "<>", "2", "" },
            jetons.Select(j => j.Texte));
        Assert.Equal(1.5m, jetons[5].Nombre);
        Assert.True(jetons[6].EstMotCle("sinon") && jetons[7].EstMotCle("finsi"));
        Assert.Equal(TypeJeton.FinLigne, jetons[8].Type);
    }

    /// <summary>
    /// Arguments are separated by ";" and dates print as dd/MM/yyyy. NbreJour gives 60 days because
    /// 31 + 29 cross the 2024 leap day. CDNum drops the day's leading zero (5072024).
    /// Milieu("Bonjour";4;2) starts at the fourth character and gives "jo".
    /// </summary>
    [Theory]
    [InlineData("Annee(Date(29;2;2024))", "2024")]
    [InlineData("NbreJour(Date(1;3;2024); Date(1;1;2024))", "60")]
    [InlineData("NbreMois(Date(15;1;2024); Date(3;3;2024))", "3")]
    [InlineData("CVDate(\"310124\")", "31/01/2024")]
    [InlineData("CVNDate(31012024)", "31/01/2024")]
    [InlineData("CDNum(Date(5;7;2024))", "5072024")]
    [InlineData("CDText(Date(5;7;2024))", "050724")]
    [InlineData("CDText(Date(5;7;2024); \"jj mmm aaaa\")", "05 juil 2024")]
    [InlineData("Arrondi(2.345; 2)", "2.35")]
    [InlineData("ArrondiInf(2.349; 2)", "2.34")]
    [InlineData("ArrondiSup(2.341; 2)", "2.35")]
    [InlineData("ArrondiFin(1234; 50)", "1250")]
    [InlineData("Arrondi(1234; 100)", "1200")]
    [InlineData("CVText(1234.5; \"#.##0,00\")", "1.234,50")]
    [InlineData("Gauche(\"Bonjour\"; 3) & Droite(\"Bonjour\"; 4) & Milieu(\"Bonjour\"; 4; 2)", "Bonjourjo")]
    [InlineData("Longueur(\"Bonjour\") & Majuscule(\"Bonjour\")", "7BONJOUR")]
    public void Fonctions_standard(string expression, string attendu)
    {
        Assert.Equal(attendu, Resultat(expression));
    }

    [Fact]
    public void Nombres_et_montants_en_lettres()
    {
        Assert.Equal("Mille deux cent trente-quatre euros et cinquante-six centimes",
            MontantEnLettres.Montant(1234.56m, "Euro", "Centime", LangueLettres.Francais));
        Assert.Equal("Septante-sept", MontantEnLettres.Valeur(77, LangueLettres.BelgeFrancais));
        Assert.Equal("Deux cent mille", MontantEnLettres.Valeur(200000, LangueLettres.Francais));
        Assert.Equal("Quatre-vingt mille", MontantEnLettres.Valeur(80000, LangueLettres.Francais));
        Assert.Equal("One dollar, fifty cents", MontantEnLettres.Montant(1.5m, "Dollar", "Cent", LangueLettres.Anglais));

        // This assignment stays in place after the test. With ContexteDossierTest, currency 1 is
        // Euro/Centime and currency 2 is Dollar/Cent. The -12.345 case comes out with two
        // decimals, read as "trente-cinq".
        FonctionsStandard.FournisseurDevises = () => new ContexteDossierTest();
        Assert.Equal("Moins douze, trente-cinq", Resultat("CVValeurLettre(-12.345)"));
        Assert.Equal("Un euro et un centime", Resultat("CVMontantLettre(1.01)"));
        Assert.Equal("Trois dollars et cinquante cents", Resultat("CVDeviseLettre(3.5; 2)"));
        // Devise 9 absente de P_DEVISE : repli sur la tenue de compte ; langue 5 = anglais.
        Assert.Equal("Twenty-one euros", Resultat("CVDeviseLettre(21; 9; 5)"));
    }

    [Theory]
    [InlineData("Dossier.RaisonSociale & \" \" & Dossier.D_Siret", "Société Test 12345678900012")]
    [InlineData("Dossier.CG_NumCompte & \" \" & Dossier.N_DeviseCompte", "401000 1")]
    [InlineData("Dossier.DateClot", "31/12/2026")]
    [InlineData("Dossier.Devise & \"/\" & Dossier.DeviseEquiv", "Euro/Dollar US")]
    [InlineData("OptDossier.IntituleDevise(2) & \"/\" & OptDossier.IntituleDevise & \"/\" & OptDossier.IntituleDevise(9)", "Dollar US/Euro/")]
    [InlineData("OptDossier.CoursDevise(1 + 1) & OptDossier.SigleDevise & OptDossier.CodeISODevise(2)", "1.08€USD")]
    [InlineData("OptDossier.MonnaieDevise & OptDossier.SousMonnaieDevise(2) & OptDossier.FormatDevise", "EuroCent#.##0,00")]
    public void Contexte_dossier(string expression, string attendu)
    {
        Assert.Equal(attendu, Resultat(expression, new ContexteDossierTest()));
    }

    [Fact]
    public void Contexte_composite_principal_puis_lies()
    {
        // The principal context wins for Ligne.Quantite (3 over 5). Ligne.Prix exists only in the
        // linked context (2), giving 3 * 2 = 6. Dossier.Ville comes from the third context.
        ContexteTest principal = new ContexteTest { Membres = { ["Ligne.Quantite"] = ValeurFormule.DeNombre(3) } };
        ContexteTest lie = new ContexteTest
        {
            Membres = { ["Ligne.Quantite"] = ValeurFormule.DeNombre(5), ["Ligne.Prix"] = ValeurFormule.DeNombre(2) },
        };

        Assert.Equal("6 Lyon", Resultat("Ligne.Quantite * Ligne.Prix & \" \" & Dossier.Ville",
            new ContexteComposite(principal, lie, new ContexteDossierTest())));
    }

    [Fact]
    public void Constantes_nommees()
    {
        // Named constants are usable as numbers in arithmetic and as the language argument of
        // CVValeurLettre.
        Assert.Equal("17", Resultat("FactureClient + BonCommandeFrs"));
        Assert.Equal("Two", Resultat("CVValeurLettre(2; Anglais)"));
    }

    [Fact]
    public void Conversions_de_valeurs()
    {
        // Trace: DBNull gives a null value, and 1899-12-30 reads back as DateNulle. A date
        // converts to the number 5072024 (day, month, year). Non-empty text is true and empty text
        // is false. Non-numeric text throws, while TryParseNombre accepts both the comma-decimal
        // and the dot-decimal conventions.
        Assert.True(ValeurFormule.DeObjet(DBNull.Value).EstNulle);
        Assert.Equal(42m, ValeurFormule.DeObjet(42).EnNombre());
        Assert.Equal("2.5", ValeurFormule.DeObjet(2.50m).EnTexte());
        Assert.Equal(ValeurFormule.DateNulle, ValeurFormule.DeObjet(new DateTime(1899, 12, 30)).EnDate());
        Assert.Equal(5072024m, ValeurFormule.DeDate(new DateTime(2024, 7, 5)).EnNombre());
        Assert.Equal(new DateTime(2024, 1, 31), ValeurFormule.DeTexte("31/01/2024").EnDate());
        Assert.True(ValeurFormule.DeTexte("x").EnBooleen());
        Assert.False(ValeurFormule.DeTexte("").EnBooleen());
        Assert.Throws<FormuleException>(() => ValeurFormule.DeTexte("abc").EnNombre());
        Assert.True(ValeurFormule.TryParseNombre("1.234,5", out decimal virgule) && virgule == 1234.5m);
        Assert.True(ValeurFormule.TryParseNombre("1,234.5", out decimal point) && point == 1234.5m);
    }

    [Fact]
    public void Statistiques_et_informations_libres()
    {
        // The exception carries the function name whether or not it is called with arguments or
        // prefixed by an object, as in "Tiers.SoldeN".
        Assert.Equal("Solde", Assert.Throws<FormuleStatistiqueException>(() => Resultat("Solde")).Fonction);
        Assert.Equal("CATTCNet", Assert.Throws<FormuleStatistiqueException>(() => Resultat("CATTCNet(17)")).Fonction);
        Assert.Equal("SoldeN", Assert.Throws<FormuleStatistiqueException>(() => Resultat("Tiers.SoldeN")).Fonction);

        ContexteTest ligne = new ContexteTest { InfoLibres = { [2] = ("Couleur", ValeurFormule.DeTexte("Rouge")) } };
        Assert.Equal("Couleur : Rouge", Resultat("Ligne.InfoLibIntitule(2) & \" : \" & Ligne.InfoLibValeur(2)", ligne));
        // ContexteDossierTest has no free information, so the same member is an unknown identifier
        // there.
        Assert.Throws<FormuleIdentifiantException>(() => Resultat("Ligne.InfoLibValeur(2)", new ContexteDossierTest()));
    }
}
