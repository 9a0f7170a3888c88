/*
 * Holds one lexer token: its type, its source text, a lowercase key used for comparisons, its
 * numeric value and its position in the formula.
 */
using System;

namespace BRALAVO.Formules
{
    public sealed class Jeton
    {
        public TypeJeton Type { get; }
        /// <summary>Texte d'origine du jeton.</summary>
        public string Texte { get; }
        /// <summary>Texte en minuscules pour les comparaisons de mots-cles/fonctions.</summary>
        public string Cle { get; }
        public decimal Nombre { get; }
        public int Position { get; }

        public Jeton(TypeJeton type, string texte, int position, decimal nombre = 0)
        {
            Type = type;
            Texte = texte ?? string.Empty;
            // Both helpers below compare exactly against Cle, so callers must pass the keyword or
            // operator in lowercase.
            Cle = Texte.ToLowerInvariant();
            Position = position;
            // Non-numeric tokens keep the default 0.
            Nombre = nombre;
        }

        public bool EstMotCle(string mot) => Type == TypeJeton.MotCle && Cle == mot;

        public bool EstOperateur(string op) => Type == TypeJeton.Operateur && Cle == op;

        public override string ToString() => Type + "('" + Texte + "')@" + Position;
    }
}
