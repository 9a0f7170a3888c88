/*
 * Represents every value the formula language handles as an immutable tagged value, where Type
 * selects which of four private fields holds the payload. Values come in through the De*
 * factories, and DeObjet maps raw database results. They go out through the En* conversions, which
 * convert between kinds when asked. Undefined dates collapse to one sentinel, and conversions
 * treat any year up to 1900 as undefined. Dates and numbers convert through a DDMMYYYY integer
 * encoding, and failed conversions throw FormuleException with position -1.
 */
using System.Globalization;

namespace BRALAVO.Formules;

/// <summary>
/// Type de valeur rendu par l'évaluateur.
/// </summary>
public enum TypeValeurFormule
{
    Nulle,
    Texte,
    Nombre,
    Date,
    Booleen,
}

/// <summary>
/// Valeur manipulée par le langage de formules.
/// Convention : une date non définie est la sentinelle <see cref="DateNulle"/>
/// ; une date à 0/0/0 est représentée <see cref="DateNulle"/>.
/// </summary>
public sealed class ValeurFormule
{
    /// <summary>Sentinelle de date nulle.</summary>
    public static readonly DateTime DateNulle = DateTime.MinValue;

    public TypeValeurFormule Type { get; }

    /// <summary>
    /// Only the field that matches Type is meaningful; the factories fill the others with null, 0,
    /// DateNulle or false.
    /// </summary>
    private readonly string _texte;
    private readonly decimal _nombre;
    private readonly DateTime _date;
    private readonly bool _booleen;

    private ValeurFormule(TypeValeurFormule type, string texte, decimal nombre, DateTime date, bool booleen)
    {
        Type = type;
        _texte = texte;
        _nombre = nombre;
        _date = date;
        _booleen = booleen;
    }

    /// <summary>
    /// These are shared instances; DeBooleen returns Vrai or Faux, so every boolean built through
    /// it is reference-equal to one of these two.
    /// </summary>
    public static readonly ValeurFormule Nulle = new ValeurFormule(TypeValeurFormule.Nulle, null, 0m, DateNulle, false);
    public static readonly ValeurFormule Vrai = new ValeurFormule(TypeValeurFormule.Booleen, null, 0m, DateNulle, true);
    public static readonly ValeurFormule Faux = new ValeurFormule(TypeValeurFormule.Booleen, null, 0m, DateNulle, false);
    public static readonly ValeurFormule Zero = new ValeurFormule(TypeValeurFormule.Nombre, null, 0m, DateNulle, false);

    /// <summary>
    /// A null argument becomes an empty string, so a Texte value built here never holds null.
    /// </summary>
    public static ValeurFormule DeTexte(string v) => new ValeurFormule(TypeValeurFormule.Texte, v ?? string.Empty, 0m, DateNulle, false);
    public static ValeurFormule DeNombre(decimal v) => new ValeurFormule(TypeValeurFormule.Nombre, null, v, DateNulle, false);

    /// <summary>
    /// Goes through ConvertirDouble, so NaN or infinity throws and out-of-range doubles are
    /// clamped.
    /// </summary>
    public static ValeurFormule DeNombre(double v) => DeNombre(ConvertirDouble(v));

    public static ValeurFormule DeNombre(int v) => DeNombre((decimal)v);

    public static ValeurFormule DeNombre(long v) => DeNombre((decimal)v);
    public static ValeurFormule DeDate(DateTime v) => new ValeurFormule(TypeValeurFormule.Date, null, 0m, v, false);
    public static ValeurFormule DeBooleen(bool v) => v ? Vrai : Faux;

    /// <summary>Construit une valeur à partir d'une valeur brute issue de la base de données.</summary>
    public static ValeurFormule DeObjet(object? v)
    {
        switch (v)
        {
            case null:
            case DBNull _:
                return Nulle;
            case ValeurFormule vf:
                return vf;
            case string s:
                return DeTexte(s);
            case bool b:
                return DeBooleen(b);
            case DateTime dt:
                // Database dates in year 1900 or earlier are replaced by the DateNulle sentinel,
                // the same rule the conversions apply.
                return DeDate(EstDateNulle(dt) ? DateNulle : dt);
            case decimal d:
                return DeNombre(d);
            case double dbl:
                return DeNombre(dbl);
            case float f:
                return DeNombre((decimal)f);
            case byte a:
                return DeNombre(a);
            case sbyte a:
                return DeNombre(a);
            case short a:
                return DeNombre(a);
            case ushort a:
                return DeNombre(a);
            case int a:
                return DeNombre(a);
            case uint a:
                return DeNombre(a);
            case long a:
                return DeNombre(a);
            case ulong a:
                return DeNombre((decimal)a);
            default:
                // An enum becomes its underlying numeric value; anything else falls back to its
                // invariant-culture string.
                if (v.GetType().IsEnum)
                {
                    return DeNombre(Convert.ToDecimal(v, CultureInfo.InvariantCulture));
                }

                return DeTexte(Convert.ToString(v, CultureInfo.InvariantCulture));
        }
    }

    private static decimal ConvertirDouble(double v)
    {
        if (double.IsNaN(v) || double.IsInfinity(v))
        {
            throw new FormuleException("Résultat numérique non représentable.", -1);
        }

        // Clamps instead of throwing: for example 1e30 exceeds decimal.MaxValue (about 7.9e28) and
        // yields decimal.MaxValue.
        if (v > (double)decimal.MaxValue)
        {
            return decimal.MaxValue;
        }

        if (v < (double)decimal.MinValue)
        {
            return decimal.MinValue;
        }

        return (decimal)v;
    }

    /// <summary>
    /// Any date in year 1900 or earlier counts as undefined, and this includes DateNulle (year 1).
    /// </summary>
    public static bool EstDateNulle(DateTime d) => d.Year <= 1900;

    public bool EstNulle => Type == TypeValeurFormule.Nulle;

    public decimal EnNombre()
    {
        switch (Type)
        {
            case TypeValeurFormule.Nulle:
                return 0m;
            case TypeValeurFormule.Nombre:
                return _nombre;
            case TypeValeurFormule.Booleen:
                return _booleen ? 1m : 0m;
            // Blank text reads as 0; other text goes through TryParseNombre and throws if it does
            // not parse.
            case TypeValeurFormule.Texte:
                if (string.IsNullOrWhiteSpace(_texte))
                {
                    return 0m;
                }

                if (TryParseNombre(_texte, out decimal v))
                {
                    return v;
                }

                throw new FormuleException($"Conversion impossible du texte '{_texte}' en nombre.", -1);
            case TypeValeurFormule.Date:
                if (_date == DateNulle || EstDateNulle(_date))
                {
                    return 0m;
                }

                // Encodes the date as DDMMYYYY: 25/12/2023 gives 25*1,000,000 + 12*10,000 + 2023 =
                // 25122023, the layout that DepuisNombreJMA decodes.
                return _date.Day * 1_000_000m
                     + _date.Month * 10_000m
                     + _date.Year;
            default:
                return 0m;
        }
    }

    public double EnDouble() => (double)EnNombre();

    public string EnTexte()
    {
        switch (Type)
        {
            case TypeValeurFormule.Nulle:
                return string.Empty;
            case TypeValeurFormule.Texte:
                return _texte;
            case TypeValeurFormule.Booleen:
                return _booleen ? "Vrai" : "Faux";
            case TypeValeurFormule.Nombre:
                return FormaterNombre(_nombre);
            case TypeValeurFormule.Date:
                if (_date == DateNulle || EstDateNulle(_date))
                {
                    return string.Empty;
                }

                // Uses a fixed dd/MM/yyyy pattern with the invariant culture, so the output does
                // not depend on the current culture.
                return _date.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
            default:
                return string.Empty;
        }
    }

    public DateTime EnDate()
    {
        switch (Type)
        {
            case TypeValeurFormule.Nulle:
                return DateNulle;
            case TypeValeurFormule.Date:
                return _date;
            case TypeValeurFormule.Nombre:
                // Reads the number as a DDMMYYYY integer, the inverse of EnNombre for dates.
                return DepuisNombreJMA(_nombre);
            case TypeValeurFormule.Texte:
                if (string.IsNullOrWhiteSpace(_texte))
                {
                    return DateNulle;
                }

                DateTime d;
                // fr-FR is tried first, so "03/04/2024" is read as 3 April; the invariant culture
                // is only the fallback. A parsed date in year 1900 or earlier maps to DateNulle.
                if (DateTime.TryParse(_texte, CultureInfo.GetCultureInfo("fr-FR"), DateTimeStyles.None, out d) ||
                    DateTime.TryParse(_texte, CultureInfo.InvariantCulture, DateTimeStyles.None, out d))
                {
                    return EstDateNulle(d) ? DateNulle : d;
                }

                throw new FormuleException($"Conversion impossible du texte '{_texte}' en date.", -1);
            case TypeValeurFormule.Booleen:
                throw new FormuleException("Conversion impossible d'un booléen en date.", -1);
            default:
                return DateNulle;
        }
    }

    public bool EnBooleen()
    {
        switch (Type)
        {
            case TypeValeurFormule.Nulle:
                return false;
            case TypeValeurFormule.Booleen:
                return _booleen;
            case TypeValeurFormule.Nombre:
                return _nombre != 0m;
            case TypeValeurFormule.Texte:
                // Any non-empty text is true, including "0" or "Faux"; only null or empty text is
                // false.
                return !string.IsNullOrEmpty(_texte);
            case TypeValeurFormule.Date:
                return _date != DateNulle && !EstDateNulle(_date);
            default:
                return false;
        }
    }

    /// <summary>Date stockée sous forme de nombre JJMMAAAA.</summary>
    public static DateTime DepuisNombreJMA(decimal n)
    {
        // The fractional part is dropped before decoding, and 0 means no date.
        long l = (long)Math.Truncate(n);
        if (l == 0)
        {
            return DateNulle;
        }

        // For 25122023: 25122023 / 1,000,000 = 25 gives the day, 2512 % 100 = 12 gives the month,
        // and 25122023 % 10,000 = 2023 gives the year.
        int jour = (int)(l / 1_000_000);
        int mois = (int)((l / 10_000) % 100);
        int annee = (int)(l % 10_000);

        return ConstruireDate(jour, mois, annee);
    }

    public static DateTime ConstruireDate(int jour, int mois, int annee)
    {
        // All-zero components give the undefined date instead of an error.
        if (jour == 0 && mois == 0 && annee == 0)
        {
            return DateNulle;
        }

        // Two-digit years pivot at 50: 24 becomes 2024 and 75 becomes 1975.
        if (annee < 100)
        {
            annee += annee < 50 ? 2000 : 1900;
        }

        // The day is checked against the real month length just below, so 29/2/2023 throws while
        // 29/2/2024 is accepted.
        if (mois < 1 || mois > 12 || jour < 1 || annee < 1 || annee > 9999)
        {
            throw new FormuleException($"Date invalide : Date({jour};{mois};{annee}).", -1);
        }

        int max = DateTime.DaysInMonth(annee, mois);
        if (jour > max)
        {
            throw new FormuleException($"Date invalide : Date({jour};{mois};{annee}).", -1);
        }

        return new DateTime(annee, mois, jour);
    }

    /// <summary>
    /// Parse un nombre tel qu'écrit dans une formule (point décimal, possible séparateur de milliers).
    /// </summary>
    public static bool TryParseNombre(string texte, out decimal valeur)
    {
        valeur = 0m;
        if (string.IsNullOrWhiteSpace(texte))
        {
            return false;
        }

        // Spaces and non-breaking spaces are removed first, so "1 234,5" becomes "1234,5".
        string s = texte.Trim().Replace(" ", string.Empty).Replace("\u00A0", string.Empty);

        // Heuristique : le dernier des deux séparateurs est le décimal.
        int dernierPoint = s.LastIndexOf('.');
        int dernierVirgule = s.LastIndexOf(',');
        // With both separators present, as in "1.234,56", the last comma comes after the last
        // point, so ',' is the decimal separator. The points are removed, and "1234.56" parses to
        // 1234.56.
        if (dernierPoint >= 0 && dernierVirgule >= 0)
        {
            char separateurDecimal = dernierPoint > dernierVirgule ? '.' : ',';
            char separateurMilliers = separateurDecimal == '.' ? ',' : '.';
            s = s.Replace(separateurMilliers.ToString(), string.Empty).Replace(separateurDecimal, '.');
        }
        else
        {
            // With only one kind of separator, commas become points, so "1,5" and "1.5" both give
            // 1.5 and "1,234" reads as 1.234.
            s = s.Replace(',', '.');
        }

        // NumberStyles.Float allows a sign, surrounding whitespace and an exponent, but not a
        // thousands separator.
        return decimal.TryParse(
            s,
            NumberStyles.Float,
            CultureInfo.InvariantCulture,
            out valeur);
    }

    public static string FormaterNombre(decimal v)
    {
        // Rounds to 10 decimals and then drops trailing zeros: 2.50 gives "2.5" and 3.0 gives "3".
        // A formatted result of "-0" is returned as "0".
        decimal arrondi = Math.Round(v, 10, MidpointRounding.AwayFromZero);
        string s = arrondi.ToString("0.##########", CultureInfo.InvariantCulture);
        return s == "-0" ? "0" : s;
    }

    /// <summary>
    /// Produces a display form such as "Nombre:1.5", built from EnTexte.
    /// </summary>
    public override string ToString() => $"{Type}:{EnTexte()}";
}
