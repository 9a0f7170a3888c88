/*
 * Turns formula source into a ProgrammeFormule. FormuleLexer first produces a token list. One
 * parser instance then walks that list with the cursor _p, and every reader method starts at
 * Courant and leaves _p on the first token it did not consume. The statement readers
 * (LireInstructions, LireSi, LireSuivant, LirePour) call one another recursively for nested
 * blocks. They stop at terminator keywords without consuming them, so the enclosing reader can
 * check and consume its own closing keyword. Expressions go through one method per precedence
 * level, and each level calls the next tighter one for its operands.
 */
using System;
using System.Collections.Generic;

namespace BRALAVO.Formules
{
    /// <summary>
    /// Parseur descendant récursif de formules BRALAVO : produit le programme
    /// (suite d'instructions) exécuté par <see cref="FormuleEvaluateur"/>.
    ///
    /// Instructions :
    ///   affectation <c>var = expr</c>, mise en forme <c>chemin.membre = expr</c>,
    ///   <c>si … alors … [sinon …] finsi</c>,
    ///   <c>Pour var = expr jusque expr … finpour</c>,
    ///   <c>Suivant valeur : instruction … [autre : …] finsuivant</c> (blocs avec accolades
    ///   possibles pour les branches multi-instructions).
    /// Priorité des opérateurs (bas → haut) :
    /// <c>et ou</c> · comparaisons · <c>+ - &amp;</c> ·
    /// <c>* / div mod</c> · <c>puis</c> · unaire (<c>non</c>, <c>abs</c>, signes) ·
    /// accès membre <c>chemin.membre</c>.
    /// Un saut de ligne peut suivre un opérateur binaire, une '(' ouverte et le '='
    /// d'une affectation.
    /// </summary>
    public sealed class FormuleParser
    {
        /// <summary>
        /// Tokens from FormuleLexer; the parser never changes this list, it only moves the cursor
        /// _p through it.
        /// </summary>
        private readonly List<Jeton> _jetons;
        private readonly string _source;
        /// <summary>
        /// Index of the current token. It only moves forward, except for the single rewind in
        /// LireInstructionSimple.
        /// </summary>
        private int _p;

        private FormuleParser(List<Jeton> jetons, string source)
        {
            _jetons = jetons;
            _source = source;
            _p = 0;
        }

        /// <summary>Parse le source complet d'une formule.</summary>
        /// <exception cref="FormuleSyntaxeException">source mal formé.</exception>
        public static ProgrammeFormule Analyser(string formule)
        {
            // A null formula is treated as empty, which parses to a program with no instructions.
            if (formule == null)
                formule = string.Empty;
            FormuleParser parseur = new FormuleParser(FormuleLexer.Analyser(formule), formule);
            // With null terminators the list ends only at the end of input or at a closing brace.
            List<InstructionFormule> instructions = parseur.LireInstructions(null);
            parseur.SauterSeparateurs();
            // LireInstructions also stops at '}', so a stray closing brace at top level lands here
            // and is reported rather than silently ending the program.
            if (parseur.Courant.Type != TypeJeton.Fin)
                throw new FormuleSyntaxeException("jeton inattendu '" + parseur.Courant.Texte + "'.", parseur.Courant.Position);
            return new ProgrammeFormule(instructions, formule);
        }

        private Jeton Courant
        {
            get { return _jetons[_p]; }
        }

        private Jeton Regarder(int decalage)
        {
            int i = _p + decalage;
            // Peeking past the end returns the last token instead of throwing, so
            // LireInstructionSimple can look one token ahead without checking the length.
            return (i < _jetons.Count) ? _jetons[i] : _jetons[_jetons.Count - 1];
        }

        private Jeton Avancer()
        {
            return _jetons[_p++];
        }

        /// <summary>Saute les jetons de fin de ligne et points-virgules.</summary>
        private void SauterSeparateurs()
        {
            while (Courant.Type == TypeJeton.FinLigne || Courant.Type == TypeJeton.PointVirgule)
                _p++;
        }

        /// <summary>Saute les seuls jetons de fin de ligne.</summary>
        private void SauterFinsDeLigne()
        {
            while (Courant.Type == TypeJeton.FinLigne)
                _p++;
        }

        /// <summary>
        /// Unlike AttendreMotCle, this does not skip separators first; callers skip line breaks
        /// themselves where they are allowed, for example before ')'.
        /// </summary>
        private void Attendre(TypeJeton type, string libelle)
        {
            if (Courant.Type != type)
                throw new FormuleSyntaxeException("'" + libelle + "' attendu, trouvé '" + Courant.Texte + "'.", Courant.Position);
            _p++;
        }

        private void AttendreMotCle(string mot)
        {
            // Skipping both line ends and ';' lets a keyword such as 'alors' or 'finsi' stand on
            // its own line or after a semicolon.
            SauterSeparateurs();
            if (!Courant.EstMotCle(mot))
                throw new FormuleSyntaxeException("'" + mot + "' attendu, trouvé '" + Courant.Texte + "'.", Courant.Position);
            _p++;
        }

        /// <summary>Le jeton courant termine-t-il le bloc en cours de lecture ?</summary>
        private bool EstFinDeBloc(string[] terminateurs)
        {
            // A closing brace ends every block whatever the terminators are, so braced Suivant
            // branches can hold nested statements; the brace itself is left for the caller to
            // consume.
            if (Courant.Type == TypeJeton.Fin) return true;
            if (Courant.Type == TypeJeton.AccoladeFermante) return true;
            if (terminateurs == null) return false;
            // Only keyword tokens can end a block through the terminator list, compared on their
            // Cle.
            if (Courant.Type != TypeJeton.MotCle) return false;
            foreach (string t in terminateurs)
                if (Courant.Cle == t)
                    return true;
            return false;
        }
        // ------------------------------------------------------------------
        //  Instructions
        // ------------------------------------------------------------------

        /// <summary>Lit une suite d'instructions jusqu'à un terminateur (ou la fin).</summary>
        private List<InstructionFormule> LireInstructions(string[] terminateurs)
        {
            List<InstructionFormule> liste = new List<InstructionFormule>();
            while (true)
            {
                SauterSeparateurs();
                // The terminator is not consumed: the reader of an alors branch stops on 'sinon'
                // and LireSi decides what follows.
                if (EstFinDeBloc(terminateurs) || Courant.Type == TypeJeton.Fin) break;
                liste.Add(LireInstruction());
            }
            return liste;
        }

        private InstructionFormule LireInstruction()
        {
            SauterSeparateurs();
            if (Courant.Type == TypeJeton.MotCle)
            {
                // Only si, suivant and pour open compound statements. Any other keyword falls
                // through and is rejected by LirePrimaire as 'mot-clé inattendu', for example a
                // stray 'finsi'.
                switch (Courant.Cle)
                {
                    case "si":
                        return LireSi();
                    case "suivant":
                        return LireSuivant();
                    case "pour":
                        return LirePour();
                }
            }
            return LireInstructionSimple();
        }

        private InstructionFormule LireInstructionSimple()
        {
            int debut = _p;
            // NomVar = expr  (affectation de variable).
            if (Courant.Type == TypeJeton.Identifiant && Regarder(1).EstOperateur("="))
            {
                // This check runs before any expression parsing, so 'x = 1' as a statement is
                // always an assignment; '=' acts as a comparison only inside an expression, as in
                // 'si x = 1 alors'.
                string nom = Avancer().Texte;
                Avancer(); // '='
                // A line break may follow '=', so the value can start on the next line.
                SauterFinsDeLigne();
                return new InstrAffectation(nom, LireExpression());
            }
            // chemin.membre = expression (mise en forme).
            if (Courant.Type == TypeJeton.Identifiant && Regarder(1).Type == TypeJeton.Point)
            {
                // Reads the whole dotted path speculatively; for 'a.b.c = 5' this yields a
                // reference with path a, b, c and stops on '='.
                ExpressionFormule candidate = LirePostfixe();
                if (Courant.EstOperateur("="))
                {
                    ExprReference reference = candidate as ExprReference;
                    if (reference != null)
                    {
                        Avancer(); // '='
                        SauterFinsDeLigne();
                        return new InstrMiseEnForme(reference, LireExpression());
                    }
                }
                // For example, with 'a.b + 1' or 'a.b' alone, the cursor goes back to the
                // identifier and the same tokens are read again as an expression statement.
                _p = debut; // ce n'etait pas une mise en forme : reevaluer comme expression
            }
            return new InstrExpression(LireExpression());
        }

        private InstructionFormule LireSi()
        {
            AttendreMotCle("si");
            // 'alors' may sit on a new line because AttendreMotCle skips separators; inside the
            // condition itself, a line break is allowed only after an operator.
            ExpressionFormule condition = LireExpression();
            AttendreMotCle("alors");
            List<InstructionFormule> sinon = null;
            // Nested si blocks consume their own finsi, so this list stops only at the sinon or
            // finsi of this block. An empty branch gives an empty list, while a missing sinon
            // leaves sinon null.
            List<InstructionFormule> alors = LireInstructions(new string[] { "sinon", "finsi" });
            SauterSeparateurs();
            if (Courant.EstMotCle("sinon"))
            {
                _p++;
                sinon = LireInstructions(new string[] { "finsi" });
            }
            // If a branch stopped at a closing brace or at the end of input instead, this throws.
            AttendreMotCle("finsi");
            return new InstrSi(condition, alors, sinon);
        }

        private InstructionFormule LireSuivant()
        {
            AttendreMotCle("suivant");
            List<ClauseSuivant> clauses = new List<ClauseSuivant>();
            while (true)
            {
                SauterSeparateurs();
                // Checked before reading a clause so that the loop exits without consuming
                // finsuivant; AttendreMotCle consumes it below.
                if (Courant.EstMotCle("finsuivant"))
                    break;
                if (Courant.Type == TypeJeton.Fin)
                    throw new FormuleSyntaxeException("'FinSuivant' attendu.", Courant.Position);
                // A null value marks the 'autre' clause. Any other clause value is a full
                // expression read up to the ':'.
                ExpressionFormule valeur = null;
                if (Courant.EstMotCle("autre"))
                    _p++;
                else
                    valeur = LireExpression();
                Attendre(TypeJeton.DeuxPoints, ":");
                // Line breaks may separate ':' from the branch body.
                SauterFinsDeLigne();
                List<InstructionFormule> corps;
                // With braces the branch holds any number of statements and must close with '}'.
                // Without braces it holds exactly one statement, which may itself be a si, suivant
                // or pour block.
                if (Courant.Type == TypeJeton.AccoladeOuvrante)
                {
                    _p++;
                    corps = LireInstructions(null);
                    Attendre(TypeJeton.AccoladeFermante, "}");
                }
                else
                {
                    corps = new List<InstructionFormule>();
                    corps.Add(LireInstruction());
                }
                clauses.Add(new ClauseSuivant(valeur, corps));
            }
            AttendreMotCle("finsuivant");
            return new InstrSuivant(clauses);
        }

        private InstructionFormule LirePour()
        {
            AttendreMotCle("pour");
            // The loop variable must be a plain identifier.
            if (Courant.Type != TypeJeton.Identifiant)
                throw new FormuleSyntaxeException("nom de variable attendu après 'Pour', trouvé '" + Courant.Texte + "'.", Courant.Position);
            string nom = Avancer().Texte;
            // '=' is checked here rather than parsed with LireExpression, which would read 'i = 1'
            // as a comparison.
            if (!Courant.EstOperateur("="))
                throw new FormuleSyntaxeException("'=' attendu après 'Pour " + nom + "'.", Courant.Position);
            _p++;
            ExpressionFormule debut = LireExpression();
            AttendreMotCle("jusque");
            ExpressionFormule fin = LireExpression();
            // Nothing marks the start of the body; it begins right after the end expression and
            // runs until finpour.
            List<InstructionFormule> corps = LireInstructions(new string[] { "finpour" });
            AttendreMotCle("finpour");
            return new InstrPour(nom, debut, fin, corps);
        }

        // ------------------------------------------------------------------
        //  Expressions (priorité : logique < comp < additif <
        //  mult < puis < unaire < postfixe)
        // ------------------------------------------------------------------

        private ExpressionFormule LireExpression()
        {
            return LireLogique();
        }

        /// <summary>et / ou</summary>
        private ExpressionFormule LireLogique()
        {
            // 'et' and 'ou' share one level and group left to right, so 'a ou b et c' reads as '(a
            // ou b) et c'.
            ExpressionFormule gauche = LireComparaison();
            while (Courant.Type == TypeJeton.Operateur
                    && (Courant.Cle == "et" || Courant.Cle == "ou"))
            {
                string op = Avancer().Cle;
                // Skipping line ends after the operator lets a formula continue on the next line.
                // A line break before the operator ends the expression instead, because the loop
                // then sees a FinLigne token.
                SauterFinsDeLigne();
                gauche = new ExprBinaire(op, gauche, LireComparaison());
            }
            return gauche;
        }

        /// <summary>comparaisons ( = &lt;&gt; &lt; &lt;= &gt; &gt;= )</summary>
        private ExpressionFormule LireComparaison()
        {
            ExpressionFormule gauche = LireAdditif();
            // Comparisons also group left to right, so 'a < b < c' compares the result of 'a < b'
            // with c.
            while (Courant.Type == TypeJeton.Operateur
                    && (Courant.Cle == "=" || Courant.Cle == "<>"
                        || Courant.Cle == "<" || Courant.Cle == "<="
                        || Courant.Cle == ">" || Courant.Cle == ">="))
            {
                string op = Avancer().Cle;
                SauterFinsDeLigne();
                gauche = new ExprBinaire(op, gauche, LireAdditif());
            }
            return gauche;
        }

        /// <summary>additif ( + - &amp; )</summary>
        private ExpressionFormule LireAdditif()
        {
            ExpressionFormule gauche = LireMultiplicatif();
            while (Courant.Type == TypeJeton.Operateur
                    && (Courant.Cle == "+" || Courant.Cle == "-" || Courant.Cle == "&"))
            {
                string op = Avancer().Cle;
                SauterFinsDeLigne();
                gauche = new ExprBinaire(op, gauche, LireMultiplicatif());
            }
            return gauche;
        }

        /// <summary>mult ( * / div mod )</summary>
        private ExpressionFormule LireMultiplicatif()
        {
            ExpressionFormule gauche = LirePuissance();
            while (Courant.Type == TypeJeton.Operateur
                    && (Courant.Cle == "*" || Courant.Cle == "/"
                        || Courant.Cle == "div" || Courant.Cle == "mod"))
            {
                string op = Avancer().Cle;
                SauterFinsDeLigne();
                gauche = new ExprBinaire(op, gauche, LirePuissance());
            }
            return gauche;
        }

        /// <summary>puissance (puis ou **, associative à droite : A puis B puis C = A puis (B puis C))</summary>
        private ExpressionFormule LirePuissance()
        {
            // The base comes from LireUnaire, so '-2 puis 2' reads as '(-2) puis 2'.
            ExpressionFormule baseExpr = LireUnaire();
            if (Courant.Type == TypeJeton.Operateur
                    && (Courant.Cle == "puis" || Courant.Cle == "**"))
            {
                Avancer();
                SauterFinsDeLigne();
                // '**' is stored under the key 'puis', so later stages see only one spelling.
                // Because the exponent also starts at LireUnaire, a signed exponent such as '2
                // puis -1' parses.
                return new ExprBinaire("puis", baseExpr, LirePuissance());
            }
            return baseExpr;
        }

        /// <summary>unaire (non, abs, signe -) ; le signe + est ignoré</summary>
        private ExpressionFormule LireUnaire()
        {
            if (Courant.Type == TypeJeton.Operateur
                && (Courant.Cle == "-" || Courant.Cle == "non" || Courant.Cle == "abs" || Courant.Cle == "+"))
            {
                // Unary operators nest by recursion: '- - x' gives two ExprUnaire nodes, while '+'
                // is consumed without creating a node. Since unary binds tighter than every binary
                // level, 'non a et b' reads as '(non a) et b'.
                string cle = Avancer().Cle;
                if (cle == "+")
                    return LireUnaire();
                return new ExprUnaire(cle, LireUnaire());
            }
            return LirePostfixe();
        }

        private ExpressionFormule LirePostfixe()
        {
            // Each '.' extends one flat path instead of nesting nodes, so 'a.b.c' gives a single
            // ExprReference with path a, b, c.
            ExpressionFormule expr = LirePrimaire();
            // accès membres enchaînés : chemin.membre, arguments optionnels
            while (Courant.Type == TypeJeton.Point)
            {
                _p++;
                // Keywords are allowed as member names, so a member spelled like a reserved word
                // still parses.
                if (Courant.Type != TypeJeton.Identifiant && Courant.Type != TypeJeton.MotCle)
                    throw new FormuleSyntaxeException("nom de membre attendu après '.', trouvé '" + Courant.Texte + "'.", Courant.Position);
                string membre = Avancer().Texte;
                List<string> chemin = new List<string>();
                ExprIdentifiant identifiant = expr as ExprIdentifiant;
                if (identifiant != null)
                {
                    chemin.Add(identifiant.Nom);
                }
                else
                {
                    ExprReference referenceBase = expr as ExprReference;
                    // A reference that already took arguments ends the chain: 'a.b(1).c' and
                    // 'a.b().c' throw, because LireArguments returns a non-null list even for
                    // '()'. Member access on a call or on a parenthesised expression, such as
                    // 'f(x).y', throws as well.
                    if (referenceBase != null && referenceBase.Arguments == null)
                    {
                        chemin.AddRange(referenceBase.Chemin);
                    }
                    else
                    {
                        throw new FormuleSyntaxeException("accès membre sur une expression non nommée.", Courant.Position);
                    }
                }
                chemin.Add(membre);
                List<ExpressionFormule> argsMembre = null;
                // Without '(' the arguments stay null, which is what lets a following '.' extend
                // this path.
                if (Courant.Type == TypeJeton.ParentheseOuvrante)
                {
                    argsMembre = LireArguments();
                }
                expr = new ExprReference(chemin, argsMembre);
            }
            return expr;
        }

        private ExpressionFormule LirePrimaire()
        {
            Jeton jeton = Courant;
            switch (jeton.Type)
            {
                case TypeJeton.Nombre:
                    _p++;
                    // Literals are built directly from the token's Nombre and Texte values.
                    return new ExprLitteral(ValeurFormule.DeNombre(jeton.Nombre));
                case TypeJeton.Chaine:
                    _p++;
                    return new ExprLitteral(ValeurFormule.DeTexte(jeton.Texte));
                case TypeJeton.MotCle:
                    if (jeton.Cle == "vrai")
                    {
                        _p++;
                        return new ExprLitteral(ValeurFormule.Vrai);
                    }
                    if (jeton.Cle == "faux")
                    {
                        _p++;
                        return new ExprLitteral(ValeurFormule.Faux);
                    }
                    // Mot-clé de structure employé hors emplacement (ex : 'finsi') :
                    // message explicite plutôt qu'un rejet silencieux.
                    throw new FormuleSyntaxeException("mot-clé inattendu '" + jeton.Texte + "' dans une expression.", jeton.Position);
                case TypeJeton.ParentheseOuvrante:
                    _p++;
                    // Line breaks are allowed right after '(' and before ')', so a parenthesised
                    // expression can span lines.
                    SauterFinsDeLigne();
                    ExpressionFormule entre = LireExpression();
                    SauterFinsDeLigne();
                    Attendre(TypeJeton.ParentheseFermante, ")");
                    return entre;
                case TypeJeton.Identifiant:
                    _p++;
                    // An identifier directly followed by '(' is a call. Otherwise it is a plain
                    // name, which LirePostfixe may still extend with '.'.
                    if (Courant.Type == TypeJeton.ParentheseOuvrante)
                    {
                        // Appel = identifiant suivi de '('.
                        List<ExpressionFormule> args = LireArguments();
                        return new ExprAppel(jeton.Texte, args);
                    }
                    return new ExprIdentifiant(jeton.Texte);
                default:
                    throw new FormuleSyntaxeException("expression attendue, trouvé '" + jeton.Texte + "'.", jeton.Position);
            }
        }

        private List<ExpressionFormule> LireArguments()
        {
            // For '()' this returns an empty list, never null; LirePostfixe relies on null meaning
            // there were no parentheses at all.
            Attendre(TypeJeton.ParentheseOuvrante, "(");
            List<ExpressionFormule> args = new List<ExpressionFormule>();
            SauterFinsDeLigne();
            if (Courant.Type == TypeJeton.ParentheseFermante)
            {
                _p++;
                return args;
            }
            // ';' en séparateur d'arguments.
            while (true)
            {
                SauterFinsDeLigne();
                args.Add(LireExpression());
                SauterFinsDeLigne();
                // For example, 'f(a; b + 1)' gives two arguments. A trailing ';' before ')' makes
                // LireExpression throw.
                if (Courant.Type != TypeJeton.PointVirgule)
                    break;
                _p++;
            }
            Attendre(TypeJeton.ParentheseFermante, ")");
            return args;
        }
    }
}
