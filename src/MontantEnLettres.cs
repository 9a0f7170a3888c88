/*
 * Spells numbers and amounts in words in three languages. ResoudreLangue maps a formula argument
 * to a LangueLettres value without ever throwing. Valeur and Montant check that value with
 * VerifierSupportee, split the amount with Decomposer into sign, integer part and rounded
 * hundredths, spell each part through Entier, and capitalise only the first letter at the end.
 * Entier dispatches to a French or English engine. Each engine splits the integer into milliards
 * or billions, millions, thousands and a remainder, and spells every group on its own.
 */
using System;
using System.Text;

namespace BRALAVO.Formules
{
    /// <summary>
    /// Montant d'une valeur en lettres. Langues :
    /// Francais (0, défaut), BelgeFrancais (1 : septante/nonante) et Anglais (5).
    /// </summary>
    public static class MontantEnLettres
    {
        /// <summary>
        /// Identifie la langue de l'argument. Un <b>texte non vide</b> est d'abord
        /// interprété comme un nom de langue (insensible à la casse), ex :
        /// <c>"Francais"</c>, <c>"BelgeFrancais"</c>, <c>"Anglais"</c>, puis comme
        /// un numéro. Argument nul, vide, non reconnu ou code inconnu : français
        /// (pas d'exception).
        /// </summary>
        public static LangueLettres ResoudreLangue(ValeurFormule argument)
        {
            // Null arguments and null formula values fall back to French.
            if (argument == null || argument.EstNulle)
                return LangueLettres.Francais;
            if (argument.Type == TypeValeurFormule.Texte)
            {
                string texte = argument.EnTexte().Trim();
                if (texte.Length == 0)
                    return LangueLettres.Francais;
                LangueLettres depuisNom;
                // Enum.TryParse also accepts numeric text, so '1' resolves to BelgeFrancais here;
                // IsDefined filters out numbers that have no named value.
                if (Enum.TryParse(texte, true, out depuisNom)
                    && Enum.IsDefined(typeof(LangueLettres), depuisNom))
                {
                    return depuisNom;
                }
                // Repli : texte numérique.
                decimal nombre;
                // Text that is neither a language name nor a number ends as French. Numeric text
                // that Enum.TryParse rejects, such as '5.0', goes on to the numeric path below.
                if (!ValeurFormule.TryParseNombre(texte, out nombre))
                    return LangueLettres.Francais;
                // numéro valide : repasse par la résolution numérique ci-dessous
            }
            try
            {
                // Fractions are truncated toward zero, so 1.9 selects code 1 and -0.5 selects code
                // 0.
                int code = (int)Math.Truncate(argument.EnNombre());
                // Any defined code is returned as is, including one outside the three supported
                // languages; such a code is then rejected by VerifierSupportee when text is built.
                return Enum.IsDefined(typeof(LangueLettres), code)
                    ? (LangueLettres)code
                    : LangueLettres.Francais;
            }
            catch (FormuleException)
            {
                // valeur non convertible : langue française, pas de remontée d'erreur
                return LangueLettres.Francais;
            }
        }

        private static void VerifierSupportee(LangueLettres langue)
        {
            // Every public entry point calls this first, so an unsupported language fails before
            // any text is built.
            if (langue == LangueLettres.Francais
                || langue == LangueLettres.BelgeFrancais
                || langue == LangueLettres.Anglais)
            {
                return;
            }
            throw new FormuleException(
                "Montant en lettres : la langue '" + langue + "' (code " + ((int)langue) + ") n'est pas supportée "
                + "(disponibles : Francais = 0, BelgeFrancais = 1, Anglais = 5).",
                -1);
        }

        /// <summary>
        /// Texte du nombre seul : partie entière en lettres puis, si les centimes
        /// sont non nuls, ', &lt;centimes en lettres&gt;'. Négatif : préfixe
        /// 'moins ' ('minus ' en anglais). Première lettre en majuscule.
        /// </summary>
        public static string Valeur(decimal montant, LangueLettres langue)
        {
            VerifierSupportee(langue);
            bool negatif;
            long entier;
            int centiemes;
            // Example: -12.345 gives negatif true, entier 12 and centiemes 35 (34.5 rounds away
            // from zero), so the French result is 'Moins douze, trente-cinq'.
            Decomposer(montant, out negatif, out entier, out centiemes);
            StringBuilder sb = new StringBuilder();
            if (negatif)
                sb.Append(langue == LangueLettres.Anglais ? "minus " : "moins ");
            sb.Append(Entier(entier, langue));
            // Zero hundredths are left out entirely, so 7.00 and 7 both give 'Sept'.
            if (centiemes > 0)
            {
                sb.Append(", ").Append(Entier(centiemes, langue));
            }
            return Capitaliser(sb.ToString());
        }

        /// <summary>
        /// Texte en lettres d'un montant en monnaie + sous-monnaie :
        /// '&lt;entier&gt; &lt;monnaie&gt;' puis, si les centimes sont non nuls,
        /// ' et ' (', ' en anglais) '&lt;centimes&gt; [&lt;sous-monnaie&gt;]'.
        /// Pluriel : nom + 's', sauf pour une quantité de 1 ou un nom finissant
        /// déjà par 's'. Sans monnaie : nombre seul (<see cref="Valeur"/>).
        /// Négatif : préfixe 'moins ' ('minus ' en anglais).
        /// </summary>
        public static string Montant(decimal montant, string monnaie, string sousMonnaie, LangueLettres langue)
        {
            VerifierSupportee(langue);
            // Names are trimmed and null counts as empty. An empty sub-currency only drops the
            // name after the hundredths; an empty currency switches to the plain number form.
            string unite = (monnaie ?? string.Empty).Trim();
            string sousUnite = (sousMonnaie ?? string.Empty).Trim();
            if (unite.Length == 0)
            {
                // sans monnaie : repli sur le nombre seul
                return Valeur(montant, langue);
            }
            bool negatif;
            long entier;
            int centiemes;
            Decomposer(montant, out negatif, out entier, out centiemes);
            bool enAnglais = (langue == LangueLettres.Anglais);
            StringBuilder sb = new StringBuilder();
            if (negatif)
                sb.Append(enAnglais ? "minus " : "moins ");
            // Pluriel lowercases the name, so 'Euro' prints as 'euro' or 'euros'; capitalisation
            // later touches only the first letter of the whole text.
            sb.Append(Entier(entier, langue)).Append(' ').Append(Pluriel(unite, entier));
            if (centiemes > 0)
            {
                // Example: 1.50 with 'Euro' and 'Centime' gives 'Un euro et cinquante centimes' in
                // French and 'One euro, fifty centimes' in English; 0.25 gives 'Zéro euros et
                // vingt-cinq centimes'.
                sb.Append(enAnglais ? ", " : " et ");
                sb.Append(Entier(centiemes, langue));
                if (sousUnite.Length > 0)
                    sb.Append(' ').Append(Pluriel(sousUnite, centiemes));
            }
            return Capitaliser(sb.ToString());
        }

        private static void Decomposer(decimal montant, out bool negatif, out long entier, out int centiemes)
        {
            // |x| = entier (tronqué) + centièmes (arrondis au plus loin de zéro) ;
            // 100 centièmes sont reportés sur l'entier
            negatif = (montant < 0m);
            decimal abs = Math.Abs(montant);
            entier = (long)Math.Truncate(abs);
            centiemes = (int)Math.Round((abs - entier) * 100m, 0, MidpointRounding.AwayFromZero);
            // Example: 1.995 gives 0.995 * 100 = 99.5, which rounds to 100, so the result is
            // entier 2 and centiemes 0. Digits beyond the hundredths only affect this rounding.
            if (centiemes >= 100)
            {
                entier += 1;
                centiemes -= 100;
            }
            // A value that rounds to zero loses its sign: -0.001 gives 'Zéro'.
            negatif = negatif && (entier > 0 || centiemes > 0);
        }

        private static string Pluriel(string nom, long quantite)
        {
            // Only a quantity of exactly 1 stays singular; 0 and every value above 1 take the
            // plural.
            string unite = nom.ToLowerInvariant();
            // les noms finissant par 's' ne prennent pas de 's' supplémentaire au pluriel.
            if (quantite == 1 || unite.EndsWith("s", StringComparison.Ordinal))
                return unite;
            return unite + "s";
        }

        private static string Capitaliser(string texte)
        {
            if (string.IsNullOrEmpty(texte))
                return texte;
            return char.ToUpperInvariant(texte[0]) + texte.Substring(1);
        }

        // ------------------------------------------------------------------
        // Moteur — forme nue, minuscules.
        // ------------------------------------------------------------------

        /// <summary>Entier positif ou nul en lettres dans la langue demandée.</summary>
        /// <exception cref="FormuleException">langue non supportée ou entier négatif.</exception>
        public static string Entier(long n, LangueLettres langue)
        {
            VerifierSupportee(langue);
            // Sign handling belongs to Valeur and Montant, which pass only absolute parts, so a
            // negative value here is rejected.
            if (n < 0)
                throw new FormuleException("Montant en lettres : entier négatif.", -1);
            if (langue == LangueLettres.Anglais)
                return EntierAnglais(n);
            return EntierFrancais(n, langue == LangueLettres.BelgeFrancais);
        }

        private static readonly string[] UnitesFr = new string[]
        {
            "zéro", "un", "deux", "trois", "quatre", "cinq", "six", "sept", "huit", "neuf",
            "dix", "onze", "douze", "treize", "quatorze", "quinze", "seize", "dix-sept",
            "dix-huit", "dix-neuf"
        };

        // dizaines 20..90 (indice 0, 1 inutilisés)
        private static readonly string[] DizainesFr = new string[]
        {
            "", "dix", "vingt", "trente", "quarante", "cinquante", "soixante", "soixante-dix",
            "quatre-vingt", "quatre-vingt-dix"
        };

        /// <summary>Entier en lettres en français (belge : septante / nonante).</summary>
        private static string EntierFrancais(long n, bool belge)
        {
            // Zero is spelled only for the whole number; inside larger numbers, zero groups are
            // skipped, e.g. 1000005 gives 'un million cinq'.
            if (n == 0)
                return UnitesFr[0];
            StringBuilder sb = new StringBuilder();
            // A single milliard or million is written with 'un', while a single thousand is just
            // 'mille' below, so 1001000 gives 'un million mille'.
            AjouterGroupeFr(sb, n / 1000000000L, "milliard", "milliards", belge);
            n %= 1000000000L;
            AjouterGroupeFr(sb, n / 1000000L, "million", "millions", belge);
            n %= 1000000L;
            long mille = n / 1000L;
            if (mille > 0)
            {
                if (sb.Length > 0)
                    sb.Append(' ');
                // 'mille' never takes an 's', and 'cents' / 'vingts' lose theirs before it: 3000 gives
                // 'trois mille', 200000 gives 'deux cent mille'.
                string centaines = CentainesFr(mille, belge);
                if (centaines.EndsWith("ts", StringComparison.Ordinal))
                    centaines = centaines.Substring(0, centaines.Length - 1);
                sb.Append(mille == 1 ? "mille" : centaines + " mille");
            }
            n %= 1000L;
            if (n > 0)
            {
                if (sb.Length > 0)
                    sb.Append(' ');
                sb.Append(CentainesFr(n, belge));
            }
            return sb.ToString();
        }

        private static void AjouterGroupeFr(StringBuilder sb, long quantite, string singulier, string pluriel, bool belge)
        {
            if (quantite <= 0)
                return;
            if (sb.Length > 0)
                sb.Append(' ');
            // The plural name applies from 2 upward, e.g. 2000000 gives 'deux millions'.
            sb.Append(quantite == 1 ? "un " + singulier : EntierFrancais(quantite, belge) + " " + pluriel);
        }

        /// <summary>0..999 : '&lt;centaine&gt;' + ' ' + '&lt;dizaine&gt;'.</summary>
        private static string CentainesFr(long n, bool belge)
        {
            // 'cents' takes an 's' only with a multiplier and no remainder: 200 gives 'deux
            // cents', 201 gives 'deux cent un' and 100 gives 'cent'.
            long centaine = n / 100;
            long reste = n % 100;
            StringBuilder sb = new StringBuilder();
            if (centaine > 0)
            {
                sb.Append(centaine == 1 ? "cent" : UnitesFr[centaine] + " cent");
                if (reste == 0 && centaine > 1)
                    sb.Append('s');
            }
            if (reste > 0)
            {
                if (sb.Length > 0)
                    sb.Append(' ');
                sb.Append(DizainesFrTexte(reste, belge));
            }
            return sb.ToString();
        }

        /// <summary>0..99 en lettres (soixante-dix / quatre-vingt(s) / quatre-vingt-dix, ou septante / nonante en belge).</summary>
        private static string DizainesFrTexte(long r, bool belge)
        {
            // 0..19 come straight from UnitesFr, which already holds the irregular 11..16 and the
            // hyphenated 17..19.
            if (r < 20)
                return UnitesFr[r];
            long dizaine = r / 10;
            long unite = r % 10;
            // In Belgian French only the 70s and 90s change, while the 80s stay 'quatre-vingt(s)';
            // 71 gives 'septante et un' and 95 gives 'nonante-cinq'.
            if (belge && (dizaine == 7 || dizaine == 9))
            {
                string baseBelge = (dizaine == 7) ? "septante" : "nonante";
                if (unite == 0)
                    return baseBelge;
                if (unite == 1)
                    return baseBelge + " et un";
                return baseBelge + "-" + UnitesFr[unite];
            }
            switch (dizaine)
            {
                // The 70s and 90s in French reuse the teens through UnitesFr[10 + unite], so 72
                // gives 'soixante-douze' and 91 gives 'quatre-vingt-onze'; only 71 uses 'et'.
                case 7:
                    // soixante-dix (70..79)
                    return (unite == 1) ? "soixante et onze" : ("soixante-" + UnitesFr[10 + unite]);
                case 8:
                    // quatre-vingt ('s' seulement s'il n'est pas suivi d'une unité)
                    return (unite == 0) ? "quatre-vingts" : ("quatre-vingt-" + UnitesFr[unite]);
                case 9:
                    // quatre-vingt-dix (90..99)
                    return "quatre-vingt-" + UnitesFr[10 + unite];
                default:
                    // The 20s to 60s use DizainesFr, with 'et un' for a unit of 1, so 41 gives
                    // 'quarante et un' and 42 gives 'quarante-deux'.
                    if (unite == 0)
                        return DizainesFr[dizaine];
                    if (unite == 1)
                        return DizainesFr[dizaine] + " et un";
                    return DizainesFr[dizaine] + "-" + UnitesFr[unite];
            }
        }

        private static string EntierAnglais(long n)
        {
            if (n == 0)
                return UnitesEn[0];
            StringBuilder sb = new StringBuilder();
            // Uses the same grouping as French with short-scale names. No 'and' is inserted and
            // group names never take a plural, so 2005 gives 'two thousand five'.
            AjouterGroupeEn(sb, n / 1000000000L, "billion");
            n %= 1000000000L;
            AjouterGroupeEn(sb, n / 1000000L, "million");
            n %= 1000000L;
            AjouterGroupeEn(sb, n / 1000L, "thousand");
            n %= 1000L;
            if (n > 0)
            {
                if (sb.Length > 0)
                    sb.Append(' ');
                sb.Append(CentainesEn(n));
            }
            return sb.ToString();
        }

        private static void AjouterGroupeEn(StringBuilder sb, long quantite, string nom)
        {
            if (quantite <= 0)
                return;
            if (sb.Length > 0)
                sb.Append(' ');
            sb.Append(EntierAnglais(quantite)).Append(' ').Append(nom);
        }

        private static string CentainesEn(long n)
        {
            long centaine = n / 100;
            long reste = n % 100;
            StringBuilder sb = new StringBuilder();
            // The hundreds digit here is 1..9, so 100 gives 'one hundred' rather than a bare
            // 'hundred'.
            if (centaine > 0)
                sb.Append(UnitesEn[centaine]).Append(" hundred");
            if (reste > 0)
            {
                if (sb.Length > 0)
                    sb.Append(' ');
                if (reste < 20)
                {
                    sb.Append(UnitesEn[reste]);
                }
                else
                {
                    // Tens come from DizainesEn and units are joined with '-', so 45 gives
                    // 'forty-five' and 40 gives 'forty'.
                    sb.Append(DizainesEn[reste / 10]);
                    long unite = reste % 10;
                    if (unite > 0)
                        sb.Append('-').Append(UnitesEn[unite]);
                }
            }
            return sb.ToString();
        }

        private static readonly string[] UnitesEn = new string[]
        {
            "zero", "one", "two", "three", "four", "five", "six", "seven", "eight", "nine",
            "ten", "eleven", "twelve", "thirteen", "fourteen", "fifteen", "sixteen", "seventeen",
            "eighteen", "nineteen"
        };

        // dizaines 20..90 (indice 0, 1 inutilisés)
        private static readonly string[] DizainesEn = new string[]
        {
            "", "ten", "twenty", "thirty", "forty", "fifty", "sixty", "seventy", "eighty", "ninety"
        };
    }
}
