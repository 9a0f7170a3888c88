/*
 * Turns formula text into a list of tokens, reading it once from left to right with a single
 * cursor. Tout calls Suivant until it returns the end token, skipping the null that a comment
 * yields. Suivant skips spaces, then classifies by the first character: terminators, comments,
 * quoted strings, numbers, words, then punctuation and symbol operators. Words go through
 * ClasserMot, which tells keywords, alphabetic operators and identifiers apart. It can split
 * keywords written together by moving the cursor back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace BRALAVO.Formules
{
    /// <summary>
    /// Analyseur lexical des formules.
    ///
    /// - un terminateur est ';', ','(converti en ';'), saut de ligne ou tabulation ;
    /// - les commentaires "//" vont jusqu'au saut de ligne ou a la tabulation ;
    /// - les mots-cles et operateurs alphabetiques reconnus sont classes a part
    ///   des identifiants.
    /// </summary>
    public sealed class FormuleLexer
    {
        /// <summary>
        /// Case-insensitive, so "FinSi" and "finsi" are both keywords.
        /// </summary>
        private static readonly HashSet<string> MotsCles = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "si", "alors", "sinon", "finsi", "suivant", "autre", "finsuivant", "pour", "jusque", "finpour", "vrai", "faux"
        };

        /// <summary>
        /// Word operators are given the Operateur type, the same as symbol operators, so the parser
        /// can treat both alike.
        /// </summary>
        private static readonly HashSet<string> OperateursAlpha = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "et", "ou", "non", "abs", "puis", "div", "mod"
        };

        /// <summary>Mots-cles pouvant etre colles sans espace : un identifiant de plus de
        /// 5 caracteres forme uniquement de ces mots est rejoue comme la suite de mots-cles
        /// correspondante.</summary>
        private static readonly string[] MotsCollables = { "finsuivant", "finpour", "finsi", "sinon", "alors", "autre" };

        private readonly string _source;
        /// <summary>
        /// Position of the next unread character; every branch of Suivant must move it forward, or
        /// set up a later token, or Tout would loop forever.
        /// </summary>
        private int _i;

        private FormuleLexer(string source)
        {
            _source = source ?? string.Empty;
            _i = 0;
        }

        /// <summary>Decoupe la formule en jetons.</summary>
        public static List<Jeton> Analyser(string formule)
        {
            // Each call uses a new lexer, so the cursor always starts at 0.
            return new FormuleLexer(formule).Tout();
        }

        private List<Jeton> Tout()
        {
            // The list always ends with exactly one Fin token, because the loop stops right after
            // adding it.
            List<Jeton> jetons = new List<Jeton>();
            for (;;)
            {
                Jeton jeton = Suivant();
                if (jeton == null)
                {
                    continue; // commentaire
                }
                jetons.Add(jeton);
                if (jeton.Type == TypeJeton.Fin)
                {
                    break;
                }
            }
            return jetons;
        }

        private Jeton Suivant()
        {
            // Espaces et espaces insecables.
            while (_i < _source.Length && (_source[_i] == ' ' || _source[_i] == '\u00A0'))
            {
                _i++;
            }
            if (_i >= _source.Length)
            {
                return new Jeton(TypeJeton.Fin, string.Empty, _i);
            }

            int debut = _i;
            char c = _source[_i];

            // Terminateurs : saut de ligne, tabulations.
            if (c == '\r' || c == '\n' || c == '\t' || c == 11 || c == 12)
            {
                // A run of line breaks, tabs, vertical tabs, form feeds and spaces collapses into
                // a single FinLigne token, so blank lines give no empty statements.
                while (_i < _source.Length && "\r\n\t\u000B\u000C ".IndexOf(_source[_i]) >= 0)
                {
                    _i++;
                }
                return new Jeton(TypeJeton.FinLigne, "\\n", debut);
            }

            // Commentaire de ligne : saute jusqu'au terminateur (jeton ignore).
            if (c == '/' && _i + 1 < _source.Length && _source[_i + 1] == '/')
            {
                // A comment ends at a carriage return, line feed or tab, which is left unread, so
                // the next call still yields its FinLigne.
                while (_i < _source.Length && _source[_i] != '\r' && _source[_i] != '\n' && _source[_i] != '\t')
                {
                    _i++;
                }
                return null;
            }

            // Chaine de caracteres : l'ouvrant est un guillemet uniquement.
            if (c == '"')
            {
                _i++;
                StringBuilder sb = new StringBuilder();
                while (_i < _source.Length)
                {
                    char p = _source[_i];
                    if (p == '"')
                    {
                        // A doubled quote inside a string stands for one quote: the source "a""b"
                        // gives the text a"b.
                        if (_i + 1 < _source.Length && _source[_i + 1] == '"')
                        {
                            sb.Append('"');
                            _i += 2;
                        }
                        else
                        {
                            _i++;
                            return new Jeton(TypeJeton.Chaine, sb.ToString(), debut);
                        }
                    }
                    else
                    {
                        sb.Append(p);
                        _i++;
                    }
                }
                // Reaching the end of the source inside a string throws, with the position of the
                // opening quote.
                throw new FormuleSyntaxeException("chaîne de caractères non terminée.", debut);
            }

            // Nombre (decimale : point ou virgule).
            if (char.IsDigit(c))
            {
                while (_i < _source.Length && char.IsDigit(_source[_i]))
                {
                    _i++;
                }
                // A point or a comma counts as the decimal separator only when a digit follows it.
                // So "1,5" is the number 1.5, while "1, 5" is 1, a separator, then 5.
                if (_i + 1 < _source.Length && (_source[_i] == '.' || _source[_i] == ',') && char.IsDigit(_source[_i + 1]))
                {
                    _i++;
                    while (_i < _source.Length && char.IsDigit(_source[_i]))
                    {
                        _i++;
                    }
                }
                // The comma is replaced so the token text always uses a point, which the invariant
                // culture parses.
                string nombreBrut = _source.Substring(debut, _i - debut).Replace(',', '.');
                // Only digits and one point can reach this parse, so it fails only when the value
                // is outside the decimal range.
                if (!decimal.TryParse(nombreBrut, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal valeur))
                {
                    throw new FormuleSyntaxeException($"nombre invalide '{nombreBrut}'.", debut);
                }
                return new Jeton(TypeJeton.Nombre, nombreBrut, debut, valeur);
            }

            // Identifiant : lettre ou souligne (CB_NumeroCompte, DateComptable...).
            if (char.IsLetter(c) || c == '_')
            {
                // char.IsLetter accepts any Unicode letter, accented ones included.
                while (_i < _source.Length && (char.IsLetterOrDigit(_source[_i]) || _source[_i] == '_'))
                {
                    _i++;
                }
                string mot = _source.Substring(debut, _i - debut);

                // Mots-cles connus et operateurs alphabetiques.
                return ClasserMot(mot, debut);
            }

            // Ponctuation et operateurs symboliques.
            switch (c)
            {
                case ';':
                    _i++;
                    return new Jeton(TypeJeton.PointVirgule, ";", debut);
                case ':':
                    _i++;
                    return new Jeton(TypeJeton.DeuxPoints, ":", debut);
                case '(':
                    _i++;
                    return new Jeton(TypeJeton.ParentheseOuvrante, "(", debut);
                case ')':
                    _i++;
                    return new Jeton(TypeJeton.ParentheseFermante, ")", debut);
                case '{':
                    _i++;
                    return new Jeton(TypeJeton.AccoladeOuvrante, "{", debut);
                case '}':
                    _i++;
                    return new Jeton(TypeJeton.AccoladeFermante, "}", debut);
                case '.':
                    _i++;
                    return new Jeton(TypeJeton.Point, ".", debut);
                // A comma outside a number is a statement separator, given the same type and text
                // as ';'.
                case ',':
                    _i++;
                    return new Jeton(TypeJeton.PointVirgule, ";", debut);
                case '+':
                case '-':
                case '*':
                case '/':
                case '&':
                    {
                        // '**' forme un seul operateur.
                        if (c == '*' && _i + 1 < _source.Length && _source[_i + 1] == '*')
                        {
                            _i += 2;
                            return new Jeton(TypeJeton.Operateur, "**", debut);
                        }
                        _i++;
                        return new Jeton(TypeJeton.Operateur, c.ToString(), debut);
                    }
                case '=':
                    _i++;
                    return new Jeton(TypeJeton.Operateur, "=", debut);
                case '<':
                    _i++;
                    // The longer forms are tested first, so "<>" and "<=" are never split into '<'
                    // followed by another token.
                    if (_i < _source.Length && _source[_i] == '>')
                    {
                        _i++;
                        return new Jeton(TypeJeton.Operateur, "<>", debut);
                    }
                    if (_i < _source.Length && _source[_i] == '=')
                    {
                        _i++;
                        return new Jeton(TypeJeton.Operateur, "<=", debut);
                    }
                    return new Jeton(TypeJeton.Operateur, "<", debut);
                case '>':
                    _i++;
                    if (_i < _source.Length && _source[_i] == '=')
                    {
                        _i++;
                        return new Jeton(TypeJeton.Operateur, ">=", debut);
                    }
                    return new Jeton(TypeJeton.Operateur, ">", debut);
                case '!':
                    _i++;
                    // "!=" produces the same "<>" token as the other not-equal form.
                    if (_i < _source.Length && _source[_i] == '=')
                    {
                        _i++;
                        return new Jeton(TypeJeton.Operateur, "<>", debut);
                    }
                    // '!' isole = negation ('non').
                    return new Jeton(TypeJeton.Operateur, "non", debut);
                default:
                    throw new FormuleSyntaxeException($"caractère inattendu '{c}'.", debut);
            }
        }

        /// <summary>
        /// Keywords are tested before word operators, and the split of joined keywords is tried
        /// only on words that are neither.
        /// </summary>
        private Jeton ClasserMot(string mot, int position)
        {
            if (MotsCles.Contains(mot))
            {
                return new Jeton(TypeJeton.MotCle, mot, position);
            }
            if (OperateursAlpha.Contains(mot))
            {
                return new Jeton(TypeJeton.Operateur, mot, position);
            }

            // Mots-cles colles sans espace : un mot forme uniquement de mots-cles
            // collables est decoupe en mots-cles.
            if (mot.Length > 5)
            {
                List<string> decoupe = DecouperMotsColles(mot);
                if (decoupe != null && decoupe.Count > 1)
                {
                    // Le premier mot-cle est rendu ici, les suivants le seront aux tours suivants
                    // du lexeur : on revient en arriere pour ne perdre aucun caractere.
                    _i -= mot.Length - decoupe[0].Length;
                    return new Jeton(TypeJeton.MotCle, decoupe[0], position);
                }
            }

            return new Jeton(TypeJeton.Identifiant, mot, position);
        }

        /// <summary>
        /// Splits greedily from the left, taking at each index the first keyword in MotsCollables
        /// that matches; a choice is never undone. "sinonfinsi" gives "sinon" then "finsi".
        /// </summary>
        private static List<string> DecouperMotsColles(string mot)
        {
            List<string> morceaux = new List<string>();
            int index = 0;
            while (index < mot.Length)
            {
                bool trouve = false;
                // The list order decides ties: "finsuivant" is tried before the shorter keywords
                // starting with "fin".
                foreach (string motCollable in MotsCollables)
                {
                    if (index + motCollable.Length <= mot.Length
                        && string.Compare(mot, index, motCollable, 0, motCollable.Length, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        // The piece is cut from the source word, so the emitted keyword keeps the
                        // letter case the author wrote.
                        morceaux.Add(mot.Substring(index, motCollable.Length));
                        index += motCollable.Length;
                        trouve = true;
                        break;
                    }
                }
                if (!trouve)
                {
                    // One position matching no keyword rejects the whole word, so "finsiX" stays
                    // an identifier.
                    return null;
                }
            }
            return morceaux;
        }
    }
}
