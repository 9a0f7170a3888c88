/*
 * Supplies the built-in function library, a list of recognised statistic names, the syntax-tree
 * node types and the result holder for a small formula language. A caller can check a name with
 * FonctionsStandard.Contient and then run it through Appeler. Appeler dispatches on the
 * lower-cased name, checks the argument count, converts each argument through ValeurFormule and
 * wraps the outcome in a new ValeurFormule. The functions that spell amounts with a currency need
 * the static FournisseurDevises factory to be set first, and they invoke it again on every
 * currency lookup. The node classes only expose get-only properties, and ResultatFormule gathers
 * the outcome of one program run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace BRALAVO.Formules
{
    #region Fonctions standard

    public static class FonctionsStandard
    {
        /// <summary>
        /// Class logger; in the shown code only Alerte writes to it, at Info level.
        /// </summary>
        private static NLog.Logger _Log=NLog.LogManager.GetCurrentClassLogger();

        /// <summary>Fournisseur des devises (P_DEVISE) et de la devise de tenue de compte du dossier —
        ///   null ⇒ les fonctions de montant en lettres signalent une erreur.</summary>
        public static Func<IFournisseurDevises> FournisseurDevises { get; set; }

        /// <summary>Format de date fr-FR dont les noms abrégés de jours et de mois sont privés de leur point terminal.</summary>
        private static readonly DateTimeFormatInfo FormatDateSage = ConstruireFormatDateSage();

        /// <summary>
        /// Names accepted by Contient and listed by Noms; the set ignores case, so "arrondi" and
        /// "ARRONDI" both match. Each name here has a case under its lower-cased form in Appeler's
        /// switch, and the two must stay in step.
        /// </summary>
        private static readonly HashSet<string> _noms = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            "Alerte", "Bip", "Annee", "Mois", "Jour",
            "Arrondi", "ArrondiInf", "ArrondiSup", "ArrondiFin", "ArrondiInfFin", "ArrondiSupFin",
            "PartEnt", "Pourcent", "Abs",
            "Date", "DateJour", "NbreJour", "NbreMois", "NbreAnnee",
            "CVNum", "CVText", "CVDate", "CVLDate", "CVNDate", "CDText", "CDLText", "CDNum",
            "Gauche", "Droite", "Milieu", "Longueur", "Majuscule", "Minuscule",
            "CVMontantLettre", "CVValeurLettre", "CVDeviseLettre"};

        /// <summary>
        /// A null name returns false instead of reaching the set.
        /// </summary>
        public static bool Contient(string nom)
        {
            return nom != null && _noms.Contains(nom);
        }

        /// <summary>
        /// Builds a fresh sorted copy on every read, so callers cannot change the set, and the
        /// order does not depend on hash order.
        /// </summary>
        public static IReadOnlyCollection<string> Noms
        {
            get
            {
                var l = new List<string>(_noms);
                l.Sort(StringComparer.OrdinalIgnoreCase);
                return l;
            }
        }

        /// <summary>Exécuter une fonction standard par son nom (comparaison insensible à la casse).</summary>
        public static ValeurFormule Appeler(string nom, IReadOnlyList<ValeurFormule> a)
        {
            // Lower-casing with the invariant culture matches the case-insensitive set. A null nom
            // throws here. Every case that reads arguments checks the count first, through Arite
            // or an explicit test. Bip and DateJour ignore whatever arguments they get, and Alerte
            // uses only the first one.
            switch (nom.ToLowerInvariant()) {
                // --- messages / divers ---
                case "alerte": _Log.Info("Formule info libre — Alerte : "+(a.Count>0?a[0].EnTexte():string.Empty)); return ValeurFormule.Nulle;
                // Bip has no effect and yields the null value.
                case "bip": return ValeurFormule.Nulle;
                // --- dates ---
                case "annee": Arite(nom, a, 1); return ValeurFormule.DeNombre(DateOuNulle(a[0]).Year);
                case "mois": Arite(nom, a, 1); return ValeurFormule.DeNombre(DateOuNulle(a[0]).Month);
                case "jour": Arite(nom, a, 1); return ValeurFormule.DeNombre(DateOuNulle(a[0]).Day);
                // Each part is truncated toward zero, so Date(31.9, 1.2, 2024.7) builds from 31, 1
                // and 2024. Checking the parts is left to ValeurFormule.ConstruireDate.
                case "date": Arite(nom, a, 3); return ValeurFormule.DeDate(ValeurFormule.ConstruireDate(
                    Entier(a[0]), Entier(a[1]), Entier(a[2])));
                // Uses the local machine date with no time part.
                case "datejour": return ValeurFormule.DeDate(DateTime.Today);
                case "nbrejour": Arite(nom, a, 2);
                    // .Date drops the time before subtracting, and Math.Abs makes the order
                    // irrelevant: 31/01 and 02/02 give 2 either way.
                    return ValeurFormule.DeNombre(Math.Abs((DateOuNulle(a[1]).Date - DateOuNulle(a[0]).Date).Days));
                case "nbremois": {
                        Arite(nom, a, 2);
                        var d1 = DateOuNulle(a[0]);
                        var d2 = DateOuNulle(a[1]);
                        if (d2<d1) { var t = d1; d1 = d2; d2 = t; }
                        // Counts months inclusively and ignores days. From 15/01/2024 to
                        // 03/03/2024 gives 0*12+(3-1)+1 = 3. Two dates in the same month give 1,
                        // and the swap above makes the argument order irrelevant.
                        return ValeurFormule.DeNombre((d2.Year-d1.Year)*12+(d2.Month-d1.Month)+1);
                    }
                case "nbreannee": {
                        Arite(nom, a, 2);
                        var d1 = DateOuNulle(a[0]);
                        var d2 = DateOuNulle(a[1]);
                        if (d2<d1) { var t = d1; d1 = d2; d2 = t; }
                        // Inclusive year count: 2023 to 2024 gives 2, and the same year gives 1.
                        return ValeurFormule.DeNombre(d2.Year-d1.Year+1);
                    }
                // --- arrondis et numériques ---
                case "arrondi": Arite(nom, a, 2); return ValeurFormule.DeNombre(Arrondir(
                    a[0].EnNombre(), a[1].EnNombre(), MidpointRounding.AwayFromZero, 0));
                // ArrondiInf and ArrondiSup pass a direction to Arrondir, and the midpoint mode
                // only matters when the direction is 0. ArrondiInf(2.567, 2) gives 2.56, and
                // ArrondiSup(2.561, 2) gives 2.57.
                case "arrondiinf": Arite(nom, a, 2); return ValeurFormule.DeNombre(Arrondir(
                    a[0].EnNombre(), a[1].EnNombre(), MidpointRounding.AwayFromZero, -1));
                case "arrondisup": Arite(nom, a, 2); return ValeurFormule.DeNombre(Arrondir(
                    a[0].EnNombre(), a[1].EnNombre(), MidpointRounding.AwayFromZero, 1));
                // The Fin variants always round to a multiple of the second argument, even below
                // 10. ArrondiFin(7, 5) gives 5, since 7/5 = 1.4 rounds to 1.
                case "arrondifin": Arite(nom, a, 2); return ValeurFormule.DeNombre(ArrondirMultiple(
                    a[0].EnNombre(), a[1].EnNombre(), 0));
                case "arrondiinffin": Arite(nom, a, 2); return ValeurFormule.DeNombre(ArrondirMultiple(
                    a[0].EnNombre(), a[1].EnNombre(), -1));
                case "arrondisupfin": Arite(nom, a, 2); return ValeurFormule.DeNombre(ArrondirMultiple(
                    a[0].EnNombre(), a[1].EnNombre(), 1));
                // Truncates toward zero, so -2.7 gives -2, not -3.
                case "partent": Arite(nom, a, 1); return ValeurFormule.DeNombre(Math.Truncate(a[0].EnNombre()));
                // Pourcent(15) gives 0.15.
                case "pourcent": Arite(nom, a, 1); return ValeurFormule.DeNombre(a[0].EnNombre()/100m);
                case "abs": Arite(nom, a, 1); return ValeurFormule.DeNombre(Math.Abs(a[0].EnNombre()));
                // --- conversions ---
                case "cvnum": Arite(nom, a, 1); return ValeurFormule.DeNombre(a[0].EnNombre());
                // With one argument, or with a blank mask, the value's text form is returned
                // unchanged. Otherwise the value is read as a number and formatted by
                // FormaterNombreSage. Any other argument count raises the arity error.
                case "cvtext":
                    if (a.Count==1) return ValeurFormule.DeTexte(a[0].EnTexte()); // conversion brute (texte inchangé)
                    if (a.Count==2) {
                        var sMasque = a[1].EnTexte();
                        if (string.IsNullOrWhiteSpace(sMasque))
                            return ValeurFormule.DeTexte(a[0].EnTexte()); // masque vide : conversion brute (texte inchangé)
                        return ValeurFormule.DeTexte(FormaterNombreSage(a[0].EnNombre(),sMasque));
                    }
                    throw ErreurArite(nom,"1 ou 2");
                // CVDate and CVLDate share one path: first the digit form day-month-year, then a
                // French date parse.
                case "cvdate": case "cvldate": Arite(nom, a, 1); return ValeurFormule.DeDate(DepuisTexteJMA(a[0].EnTexte()));
                // The number form is decoded by ValeurFormule.DepuisNombreJMA.
                case "cvndate": Arite(nom, a, 1); return ValeurFormule.DeDate(ValeurFormule.DepuisNombreJMA(a[0].EnNombre()));
                case "cdtext":
                    // With no mask, or a blank one, the date is written as two-digit day, month
                    // and year, so 5 March 2024 gives 050324. A non-blank mask goes to
                    // FormaterDateSage, and a null date gives empty text on both paths.
                    if (a.Count==1) return ValeurFormule.DeTexte(FormaterDate(DateOuNulle(a[0]),"ddMMyy")); // JJMMAA
                    if (a.Count==2) {
                        var sMasque = a[1].EnTexte();
                        if (string.IsNullOrWhiteSpace(sMasque))
                            return ValeurFormule.DeTexte(FormaterDate(DateOuNulle(a[0]),"ddMMyy")); // masque vide : valeur par défaut
                        return ValeurFormule.DeTexte(FormaterDateSage(DateOuNulle(a[0]),sMasque));
                    }
                    throw ErreurArite(nom,"1 ou 2");
                // Same layout as CDText with a four-digit year: 5 March 2024 gives 05032024.
                case "cdltext": Arite(nom, a, 1); return ValeurFormule.DeTexte(FormaterDate(DateOuNulle(a[0]), "ddMMyyyy"));
                case "cdnum": {
                        // CDNum(date) = J*1000000 + M*10000 + A (JMA)
                        Arite(nom, a, 1);
                        var d = DateOuNulle(a[0]);
                        // A null date, by either test, gives zero instead of a packed value.
                        if (d==ValeurFormule.DateNulle || ValeurFormule.EstDateNulle(d)) return ValeurFormule.Zero;
                        // 5 March 2024 gives 5*1000000 + 3*10000 + 2024 = 5032024.
                        return ValeurFormule.DeNombre(d.Day*1000000m+d.Month*10000m+d.Year);
                    }
                // A negative count is raised to 0, which gives empty text, and a count at or past
                // the length returns the whole text. Gauche("ABCDE", 2) gives "AB".
                case "gauche": {
                        Arite(nom, a, 2);
                        var t = a[0].EnTexte();
                        var n = Math.Max(0, Entier(a[1]));
                        return ValeurFormule.DeTexte(n>=t.Length ? t : t.Substring(0, n));
                    }
                // Uses the same clamping as Gauche; Droite("ABCDE", 2) gives "DE".
                case "droite": {
                        Arite(nom, a, 2);
                        var t = a[0].EnTexte();
                        var n = Math.Max(0, Entier(a[1]));
                        return ValeurFormule.DeTexte(n>=t.Length ? t : t.Substring(t.Length-n));
                    }
                // The start is 1-based and is raised to 1 if lower. A start past the end gives
                // empty text, and the length is cut to the characters that remain. For
                // Milieu("ABCDE", 4, 10), disponibles = 5-3 = 2, so the result is "DE".
                case "milieu": {
                        Arite(nom, a, 3);
                        var t = a[0].EnTexte();
                        var debut = Entier(a[1]);
                        var n = Math.Max(0, Entier(a[2]));
                        if (debut<1) debut = 1;
                        if (debut>t.Length) return ValeurFormule.DeTexte(string.Empty);
                        var disponibles = t.Length-(debut-1);
                        return ValeurFormule.DeTexte(t.Substring(debut-1, Math.Min(n, disponibles)));
                    }
                // Counts UTF-16 code units of the text form.
                case "longueur": Arite(nom, a, 1); return ValeurFormule.DeNombre(a[0].EnTexte().Length);
                // Majuscule and Minuscule use invariant-culture casing, so the result does not
                // depend on the machine culture.
                case "majuscule": Arite(nom, a, 1); return ValeurFormule.DeTexte(a[0].EnTexte().ToUpperInvariant());
                case "minuscule": Arite(nom, a, 1); return ValeurFormule.DeTexte(a[0].EnTexte().ToLowerInvariant());
                // --- valeurs et montants en lettres ---
                case "cvvaleurlettre": {   // (n [, nLangue]) — valeur en lettres (sans monnaie)
                        // When the language argument is absent, null is passed to
                        // MontantEnLettres.ResoudreLangue.
                        if (a.Count<1||a.Count>2) throw ErreurArite(nom,"1 ou 2");
                        var lg = MontantEnLettres.ResoudreLangue(a.Count>1 ? a[1] : null);
                        return ValeurFormule.DeTexte(MontantEnLettres.Valeur(a[0].EnNombre(),lg));
                    }
                case "cvmontantlettre": {  // (n [, nLangue]) — montant en lettres, monnaie de tenue de compte
                        if (a.Count<1||a.Count>2) throw ErreurArite(nom,"1 ou 2");
                        var lg = MontantEnLettres.ResoudreLangue(a.Count>1 ? a[1] : null);
                        // Raises FormuleException before any spelling if there is no provider or
                        // the account currency cannot be found.
                        var di = DeviseTenueCompte(nom);
                        return ValeurFormule.DeTexte(MontantEnLettres.Montant(a[0].EnNombre(),di.Monnaie,di.SousMonnaie,lg));
                    }
                case "cvdeviselettre": {   // (n [, nDevise, nLangue]) — nDevise 0/absent/introuvable ⇒ tenue de compte
                        if (a.Count<1||a.Count>3) throw ErreurArite(nom,"1 à 3");
                        // A currency number of 0, a negative one, or one the provider does not
                        // know falls back to the account currency inside Devise. The language sits
                        // in third position, so choosing a language also requires a currency
                        // argument.
                        var nd = a.Count>1 ? Entier(a[1]) : 0;
                        var lg = MontantEnLettres.ResoudreLangue(a.Count>2 ? a[2] : null);
                        var di = Devise(nom,nd);
                        return ValeurFormule.DeTexte(MontantEnLettres.Montant(a[0].EnNombre(),di.Monnaie,di.SousMonnaie,lg));
                    }
                default:
                    // Unknown names raise FormuleException; calling Contient first avoids this.
                    throw new FormuleException("Fonction standard inconnue : '" + nom + "'.", -1);
            }
        }

        // ------------------------------------------------------------------ aides

        private static void Arite(string nom, IReadOnlyList<ValeurFormule> a, int attendu)
        {
            // The count must match exactly, and the message states the expected count in invariant
            // digits.
            if (a.Count!=attendu)
                throw ErreurArite(nom,attendu.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Returns the exception instead of throwing it, so callers can write throw
        /// ErreurArite(...) and the compiler sees that the case ends.
        /// </summary>
        private static FormuleException ErreurArite(string nom, string attendu)
        {
            return new FormuleException("La fonction '" + nom + "' attend " + attendu + " argument(s).", -1);
        }

        private static int Entier(ValeurFormule v)
        {
            // Truncates toward zero before the cast. A value outside int's range makes the cast
            // throw OverflowException.
            return (int)Math.Truncate(v.EnNombre());
        }

        /// <summary>
        /// Single point through which the date functions read their arguments; it adds nothing to
        /// EnDate.
        /// </summary>
        private static DateTime DateOuNulle(ValeurFormule v)
        {
            return v.EnDate();
        }

        /// <summary>Arrondi à n décimales (n &lt; 10, borné à 0..15) ou à un multiple de n (n ≥ 10).
        /// <paramref name="sens"/> : 0 = au plus près, -1 = inférieur, 1 = supérieur.</summary>
        private static decimal Arrondir(decimal valeur, decimal n, MidpointRounding mode, int sens)
        {
            // A second argument of 10 or more switches to multiple rounding, so Arrondi(1234, 100)
            // gives 12*100 = 1200 instead of using a decimal count.
            if (n>=10m) return ArrondirMultiple(valeur,n,sens);
            // The decimal count is truncated and clamped to 0..15. Arrondi(x, 2.9) keeps 2
            // decimals, and a negative count rounds to a whole number.
            var d = (int)Math.Truncate(n);
            if (d<0) d = 0;
            if (d>15) d = 15;
            // Appeler always passes AwayFromZero, so 2.345 at 2 decimals gives 2.35.
            if (sens==0) return Math.Round(valeur,d,mode);
            decimal f = Puissance10(d);
            // Floor and Ceiling work on whole numbers, so the value is scaled by 10^d, rounded,
            // and scaled back. For negatives, Floor moves away from zero: ArrondiInf(-2.561, 2)
            // gives -257/100 = -2.57.
            decimal v = valeur*f;
            return (sens<0 ? Math.Floor(v) : Math.Ceiling(v))/f;
        }

        /// <summary>Arrondi "fin" : arrondi à un multiple de <paramref name="multiple"/>.</summary>
        private static decimal ArrondirMultiple(decimal valeur, decimal multiple, int sens)
        {
            // A zero multiple would make the division below divide by zero.
            if (multiple==decimal.Zero)
                throw new FormuleException("Arrondi : le multiple ne peut pas être nul.", -1);
            // The multiple's sign is dropped, so ArrondiFin(7, -5) equals ArrondiFin(7, 5).
            var m = Math.Abs(multiple);
            var q = valeur/m;
            // ArrondiSupFin(11, 5) gives ceiling(2.2) = 3, hence 15. ArrondiFin(12.5, 5) rounds
            // 2.5 away from zero to 3, also giving 15.
            decimal arr = sens<0 ? Math.Floor(q) : (sens>0 ? Math.Ceiling(q) : Math.Round(q, MidpointRounding.AwayFromZero));
            return arr*m;
        }

        /// <summary>
        /// Repeated multiplication keeps the power exact in decimal; Arrondir never passes more
        /// than 15.
        /// </summary>
        private static decimal Puissance10(int n)
        {
            decimal r = decimal.One;
            for (var i = 0; i<n; i++) r *= 10m;
            return r;
        }

        /// <summary>Convertir un texte JJMMAA ou JJMMAAAA (tout séparateur toléré), sinon une date fr-FR.</summary>
        private static DateTime DepuisTexteJMA(string texte)
        {
            var t = (texte??string.Empty).Trim();
            // Null or blank text gives the null date instead of an error.
            if (t.Length==0) return ValeurFormule.DateNulle;
            // seuls les chiffres comptent pour JJMMAA / JJMMAAAA
            var chiffres = new string(Array.FindAll(t.ToCharArray(),char.IsDigit));
            // Only exactly 6 or 8 digits take this path. The first two are the day, the next two
            // the month, and the rest the year, which is left to ConstruireDate to interpret.
            // Other counts, such as "5/3/24" with 4 digits, go to the French parse.
            if (chiffres.Length==6||chiffres.Length==8) {
                var jour = int.Parse(chiffres.Substring(0,2),CultureInfo.InvariantCulture);
                var mois = int.Parse(chiffres.Substring(2,2),CultureInfo.InvariantCulture);
                var annee = int.Parse(chiffres.Substring(4),CultureInfo.InvariantCulture);
                return ValeurFormule.ConstruireDate(jour,mois,annee);
            }
            // autres formats usuels (ex. 31/01/2024), dates fr-FR
            if (DateTime.TryParse(t,CultureInfo.GetCultureInfo("fr-FR"),DateTimeStyles.None,out var dt))
                return dt;
            // The message quotes the original text, not the trimmed one.
            throw new FormuleException("Conversion impossible du texte '" + texte + "' en date.", -1);
        }

        // ------------------------------------------------------------------ formatage des dates

        private static string FormaterDate(DateTime d, string format)
        {
            // A null date, by either test, gives empty text. The invariant culture is enough here
            // because these formats produce only digits.
            if (d==ValeurFormule.DateNulle || ValeurFormule.EstDateNulle(d)) return string.Empty;
            return d.ToString(format,CultureInfo.InvariantCulture);
        }

        /// <summary>Masque Sage de date : transcrire les caractères j, m, a en .NET — répétés pour imposer
        /// le nombre de chiffres (jj→dd, mmmm→MMMM, répétition bornée à 4), l'année en y/yy ou yyyy (3 ou plus), tout autre
        /// caractère tel quel (échappé) ; un format réduit à un seul caractère est préfixé de %.</summary>
        private static string FormaterDateSage(DateTime d, string masque)
        {
            // A null date gives empty text. For example, mask "jj/mm/aaaa" becomes dd\/MM\/yyyy
            // and writes 05/03/2024. Only lower-case j, m and a are codes, so 'J' or 'M' is copied
            // as a literal.
            if (d==ValeurFormule.DateNulle || ValeurFormule.EstDateNulle(d)) return string.Empty;
            var sb = new System.Text.StringBuilder(masque.Length*2);
            // i advances past the whole run, so each run of one letter is converted once.
            for (var i = 0; i<masque.Length;) {
                var c = masque[i];
                if (c=='j' || c=='m' || c=='a') {
                    var n = 1;
                    while (i+n<masque.Length && masque[i+n]==c) n++;
                    // Runs longer than four are capped, so jjjjj still maps to dddd, the full
                    // weekday name. A year run of 3 or more becomes yyyy.
                    var rep = Math.Min(n,4);
                    if (c=='j') sb.Append('d',rep);
                    else if (c=='m') sb.Append('M',rep);
                    else sb.Append('y',rep>=3 ? 4 : rep);
                    // Skips the run just converted.
                    i += n;
                } else { sb.Append('\\').Append(c); i++; }
            }
            var f = sb.ToString();
            // A one-character .NET format is a standard format ("d" means short date). The %
            // prefix forces the custom meaning, so mask "j" gives the day without a leading zero.
            if (f.Length==1) f = "%"+f;
            // FormatDateSage supplies French names without the trailing dot: mask "jjj" gives
            // "mar" instead of "mar.".
            return d.ToString(f,FormatDateSage);
        }

        /// <summary>Construire le format de date fr-FR avec les noms abrégés de jours et de mois sans leur point.</summary>
        private static DateTimeFormatInfo ConstruireFormatDateSage()
        {
            // Culture data from GetCultureInfo is read-only, so it is cloned before being edited.
            // This runs once, to fill the static field.
            var fi = (DateTimeFormatInfo)CultureInfo.GetCultureInfo("fr-FR").DateTimeFormat.Clone();
            fi.AbbreviatedDayNames = SansPoint(fi.AbbreviatedDayNames);
            fi.ShortestDayNames = SansPoint(fi.ShortestDayNames);
            fi.AbbreviatedMonthNames = SansPoint(fi.AbbreviatedMonthNames);
            fi.AbbreviatedMonthGenitiveNames = SansPoint(fi.AbbreviatedMonthGenitiveNames);
            return fi;
        }

        /// <summary>
        /// Removes only trailing dots and turns null entries into empty strings. It returns a new
        /// array and leaves the input unchanged.
        /// </summary>
        private static string[] SansPoint(string[] noms)
        {
            var r = new string[noms.Length];
            for (var i = 0; i<noms.Length; i++)
                r[i] = (noms[i]??string.Empty).TrimEnd('.');
            return r;
        }

        // ------------------------------------------------------------------ formatage des nombres (CVText)

        /// <summary>Formater un nombre selon un masque Sage en convention française :
        /// ',' = séparateur décimal, '.' = séparateur de milliers.</summary>
        private static string FormaterNombreSage(decimal valeur, string masque)
        {
            // le format .NET attend l'inverse ('.' décimal, ',' milliers) : les deux caractères du masque sont
            // permutés, puis la culture de sortie rend ',' pour la décimale et '.' pour les milliers.
            var corps = new System.Text.StringBuilder(masque.Length);
            // Mask "#.##0,00" becomes "#,##0.00", and with the separators below, 1234.5 gives
            // "1.234,50".
            foreach (var c in masque) corps.Append(c==',' ? '.' : (c=='.' ? ',' : c));
            // Cloning the invariant culture keeps the machine culture out of the result; only the
            // separators and the sign are set.
            var fi = (NumberFormatInfo)CultureInfo.InvariantCulture.NumberFormat.Clone();
            fi.NumberGroupSeparator = ".";
            fi.NumberDecimalSeparator = ",";
            fi.NegativeSign = "-";
            return valeur.ToString(corps.ToString(),fi);
        }

        // ------------------------------------------------------------------ devises (P_DEVISE via fournisseur)

        /// <summary>Devise de tenue de compte du dossier (P_DOSSIER.N_DeviseCompte → P_DEVISE).
        /// Levée si indéterminable (numéro non positif, P_DEVISE sans ligne, fournisseur absent).</summary>
        private static InfosDevise DeviseTenueCompte(string nom)
        {
            var f = Fournisseur(nom);
            var n = f.NumeroDeviseTenueCompte;
            // The account currency number must be positive and known to TryDevise.
            if (n>0 && f.TryDevise(n,out var infos)) return infos;
            throw new FormuleException(nom + " : monnaie de tenue de compte introuvable (P_DOSSIER.N_DeviseCompte / P_DEVISE).", -1);
        }

        /// <summary>Devise d'un numéro P_DEVISE — repli : tenue de compte si non
        /// positif ou introuvable dans P_DEVISE.</summary>
        private static InfosDevise Devise(string nom, int numero)
        {
            var f = Fournisseur(nom);
            // Non-positive numbers skip the lookup, and the fallback calls Fournisseur a second
            // time through DeviseTenueCompte.
            if (numero>0 && f.TryDevise(numero,out var infos)) return infos;
            return DeviseTenueCompte(nom);
        }

        private static IFournisseurDevises Fournisseur(string nom)
        {
            // The factory is called on every lookup, so the provider can change between calls. A
            // null factory or a null result both raise FormuleException.
            var f = FournisseurDevises?.Invoke();
            if (f==null)
                throw new FormuleException(nom + " : aucun fournisseur de devises enregistré (FonctionsStandard.FournisseurDevises).", -1);
            return f;
        }
    }

    #endregion

    #region Statistiques

    /// <summary>Identifiants de fonctions statistiques reconnus dans les formules
    /// (cumuls d'informations d'un détail).</summary>
    public static class FonctionsStatistiques
    {
        /// <summary>
        /// Same case-insensitive lookup as FonctionsStandard.Contient; null gives false.
        /// </summary>
        public static bool Contient(string nom)
        {
            return nom != null && _noms.Contains(nom);
        }

        /// <summary>
        /// Builds a fresh sorted copy on every read.
        /// </summary>
        public static IReadOnlyCollection<string> Noms
        {
            get
            {
                var l = new List<string>(_noms);
                l.Sort(StringComparer.OrdinalIgnoreCase);
                return l;
            }
        }

        /// <summary>
        /// Holds names only; nothing in this class computes the statistics.
        /// </summary>
        private static readonly HashSet<string> _noms = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            // intervalle de travail de l'utilisateur
            "Date_Debut", "Date_Fin",
            // statistiques d'un détail (+ N / N-1)
            "CAHTBrut", "CAHTNet", "CATTCBrut", "CATTCNet", "QuantiteColisee", "Marge", "PrixRevient",
            "Reglement", "Solde", "SoldeN", "SoldeN_1",
            "SoldeDebit", "SoldeDebitN", "SoldeDebitN_1",
            "SoldeCredit", "SoldeCreditN", "SoldeCreditN_1",
            "MouvDebit", "MouvDebitN", "MouvDebitN_1",
            "MouvCredit", "MouvCreditN", "MouvCreditN_1",
            "MouvDebitNonLettre", "MouvDebitNonLettreN", "MouvDebitNonLettreN_1",
            "MouvCreditNonLettre", "MouvCreditNonLettreN", "MouvCreditNonLettreN_1",
            "NbreMouv", "NbreMouvN", "NbreMouvN_1", "CumulQte", "CumulQteN", "CumulQteN_1",
            // dernier mouvement + N / N-1
            "DateDer", "DateDerN", "DateDerN_1"};
    }

    #endregion

    #region Arbre syntaxique

    /// <summary>Nœud de l'arbre syntaxique des formules.</summary>
    public abstract class NoeudFormule
    {
        /// <summary>
        /// Common root of the expression nodes, the instruction nodes and the program node.
        /// </summary>
        protected NoeudFormule()
        {
        }
    }

    public abstract class ExpressionFormule : NoeudFormule
    {
        protected ExpressionFormule()
        {
        }
    }

    /// <summary>Littéral numérique, texte ou date.</summary>
    public sealed class ExprLitteral : ExpressionFormule
    {
        /// <summary>
        /// The constant this literal node stands for.
        /// </summary>
        public ValeurFormule Valeur
        {
            get;
        }

        public ExprLitteral(ValeurFormule valeur)
        {
            Valeur = valeur;
        }

    }

    /// <summary>Identifiant (variable de formule, résultat, paramètre…).</summary>
    public sealed class ExprIdentifiant : ExpressionFormule
    {
        public string Nom
        {
            get;
        }

        public ExprIdentifiant(string nom)
        {
            Nom = nom;
        }

    }

    /// <summary>Appel de fonction standard (Arrondi, CVText…) ou de fonction statistique (CATTCNet(17)).</summary>
    public sealed class ExprAppel : ExpressionFormule
    {
        public string Nom
        {
            get;
        }

        public List<ExpressionFormule> Arguments
        {
            get;
        }

        /// <summary>
        /// Unlike the other nodes, this constructor stores its inputs with a null check.
        /// </summary>
        public ExprAppel(string nom, List<ExpressionFormule> arguments)
        {
            Nom = nom;
            // A null list is replaced by an empty one, so Arguments is never null, even for a call
            // written with no arguments.
            Arguments = arguments??new List<ExpressionFormule>();
        }

    }

    /// <summary>Référence pointée a.b ( objet.propriete / objet.methode(args) ) —
    /// cible de « Mettre en forme » ; la résolution dépend de l'appelant.</summary>
    public sealed class ExprReference : ExpressionFormule
    {
        public List<string> Chemin
        {
            get;
        }

        public List<ExpressionFormule> Arguments
        {
            get;
        }

        /// <summary>
        /// Unlike ExprAppel, the path and the arguments are stored as given, null included.
        /// </summary>
        public ExprReference(List<string> chemin, List<ExpressionFormule> arguments)
        {
            Chemin = chemin;
            Arguments = arguments;
        }

        /// <summary>Partie objet du chemin (tout sauf le dernier maillon).</summary>
        public string Objet
        {
            get
            {
                // For a.b.c this gives "a.b", and for a single segment it gives empty text. An
                // empty path makes GetRange throw.
                return string.Join(".",Chemin.GetRange(0,Chemin.Count-1));
            }
        }

        /// <summary>Dernier maillon du chemin.</summary>
        public string Membre
        {
            get
            {
                // For a.b.c this gives "c".
                return Chemin[Chemin.Count-1];
            }
        }

        public override string ToString()
        {
            // Gives the dotted path only; arguments are not shown.
            return string.Join(".",Chemin);
        }

    }

    /// <summary>
    /// The operator is kept as text, as listed on Operateur.
    /// </summary>
    public sealed class ExprUnaire : ExpressionFormule
    {
        /// <summary>"-", "abs" ou "non".</summary>
        public string Operateur
        {
            get;
        }

        public ExpressionFormule Operande
        {
            get;
        }

        public ExprUnaire(string op, ExpressionFormule operande)
        {
            Operateur = op;
            Operande = operande;
        }

    }

    /// <summary>
    /// The operator is kept as text; the shape of the tree already fixes the grouping of operands.
    /// </summary>
    public sealed class ExprBinaire : ExpressionFormule
    {
        /// <summary>"+" "-" "*" "/" "puis" "&amp;" "=" "&lt;&gt;" "&lt;" "&lt;=" "&gt;" "&gt;=" "et" "ou" "mod" "div".</summary>
        public string Operateur
        {
            get;
        }

        public ExpressionFormule Gauche
        {
            get;
        }

        public ExpressionFormule Droite
        {
            get;
        }

        public ExprBinaire(string op, ExpressionFormule gauche, ExpressionFormule droite)
        {
            Operateur = op;
            Gauche = gauche;
            Droite = droite;
        }

    }

    /// <summary>
    /// Base type for statements, as opposed to expressions.
    /// </summary>
    public abstract class InstructionFormule : NoeudFormule
    {
        protected InstructionFormule()
        {
        }
    }

    /// <summary>
    /// Binds the value of an expression to a named variable.
    /// </summary>
    public sealed class InstrAffectation : InstructionFormule
    {
        public string Variable
        {
            get;
        }

        public ExpressionFormule Valeur
        {
            get;
        }

        public InstrAffectation(string variable, ExpressionFormule valeur)
        {
            Variable = variable;
            Valeur = valeur;
        }

    }

    /// <summary>« Mettre en forme a.b = valeur » (cible → ExprReference).</summary>
    public sealed class InstrMiseEnForme : InstructionFormule
    {
        /// <summary>
        /// The dotted target whose value is set.
        /// </summary>
        public ExprReference Cible
        {
            get;
        }

        public ExpressionFormule Valeur
        {
            get;
        }

        public InstrMiseEnForme(ExprReference cible, ExpressionFormule valeur)
        {
            Cible = cible;
            Valeur = valeur;
        }

    }

    /// <summary>
    /// An expression used as a statement on its own.
    /// </summary>
    public sealed class InstrExpression : InstructionFormule
    {
        public ExpressionFormule Expression
        {
            get;
        }

        public InstrExpression(ExpressionFormule expression)
        {
            Expression = expression;
        }

    }

    /// <summary>
    /// Both branch lists are stored as given.
    /// </summary>
    public sealed class InstrSi : InstructionFormule
    {
        public ExpressionFormule Condition
        {
            get;
        }

        public List<InstructionFormule> Alors
        {
            get;
        }

        public List<InstructionFormule> Sinon
        {
            get;
        }

        public InstrSi(ExpressionFormule condition, List<InstructionFormule> alors, List<InstructionFormule> sinon)
        {
            Condition = condition;
            Alors = alors;
            Sinon = sinon;
        }

    }

    /// <summary>
    /// One condition paired with the statements it guards.
    /// </summary>
    public sealed class ClauseSuivant
    {
        public ExpressionFormule Condition
        {
            get;
        }

        public List<InstructionFormule> Corps
        {
            get;
        }

        public ClauseSuivant(ExpressionFormule condition, List<InstructionFormule> corps)
        {
            Condition = condition;
            Corps = corps;
        }
    }

    /// <summary>
    /// The clauses keep the order they were given in.
    /// </summary>
    public sealed class InstrSuivant : InstructionFormule
    {
        public List<ClauseSuivant> Clauses
        {
            get;
        }

        public InstrSuivant(List<ClauseSuivant> clauses)
        {
            Clauses = clauses;
        }

    }

    /// <summary>
    /// A loop variable, its start and end expressions, and the body.
    /// </summary>
    public sealed class InstrPour : InstructionFormule
    {
        public string Variable
        {
            get;
        }

        public ExpressionFormule Debut
        {
            get;
        }

        public ExpressionFormule Fin
        {
            get;
        }

        public List<InstructionFormule> Corps
        {
            get;
        }

        public InstrPour(string variable, ExpressionFormule debut, ExpressionFormule fin, List<InstructionFormule> corps)
        {
            Variable = variable;
            Debut = debut;
            Fin = fin;
            Corps = corps;
        }

    }

    /// <summary>
    /// Root node that keeps the statements together with the text they came from.
    /// </summary>
    public sealed class ProgrammeFormule : NoeudFormule
    {
        public List<InstructionFormule> Instructions
        {
            get;
        }

        /// <summary>Source texte du programme (diagnostics).</summary>
        public string Source
        {
            get;
        }

        public ProgrammeFormule(List<InstructionFormule> instructions, string source)
        {
            Instructions = instructions;
            Source = source;
        }
    }

    #endregion

    #region Résultat d'exécution

    /// <summary>Résultat d'exécution d'un programme de formule.</summary>
    public sealed class ResultatFormule
    {
        /// <summary>
        /// Tells an unassigned result apart from one assigned the null value, since Resultat starts
        /// as ValeurFormule.Nulle.
        /// </summary>
        public bool ResultatAffecte
        {
            get;
            internal set;
        }

        /// <summary>
        /// Internal setters mean only code in this assembly fills the result.
        /// </summary>
        public ValeurFormule Resultat
        {
            get;
            internal set;
        } = ValeurFormule.Nulle;

        /// <summary>Messages d'alerte.</summary>
        public List<string> Alertes
        {
            // The list starts empty; the property is get-only, but the list itself can be added
            // to.
            get;
        } = [];
    }

    #endregion
}
