/*
 * Runs a parsed formula program, holding variables and a result object that are reset on each run.
 * Instructions go through ExecuterInstruction, which hands their expressions to Evaluer. Evaluer
 * dispatches on the expression's node type and recurses through the operand and argument helpers.
 * A bare name is looked up in this order: variables, then statistical functions (rejected),
 * standard functions, the context and finally constants. Unknown function calls and references
 * throw, while an unknown bare name yields a null value. All errors are raised as FormuleException
 * or one of its subclasses declared below.
 */
using System;
using System.Collections.Generic;

namespace BRALAVO.Formules
{
    /// <summary>
    /// Evaluateur d'arbre d'instructions. Les identifiants sont resolus via
    /// le contexte ; la fonction Resultat alimente le resultat de calcul.
    /// </summary>
    public sealed class FormuleEvaluateur
    {
        /// <summary>
        /// Assigning this name, in any letter case, also copies the value into the returned result.
        /// </summary>
        public const string NomResultat = "Resultat";
        /// <summary>
        /// Budget of executed instructions for one run, nested and repeated ones included. Past it
        /// the run stops with an exception.
        /// </summary>
        private const int MaxInstructions = 200000;

        private readonly IContexteFormule _contexte;
        /// <summary>
        /// Case-insensitive, so "Total" and "TOTAL" name the same variable. Loop counters are
        /// stored here too.
        /// </summary>
        private readonly Dictionary<string, ValeurFormule> _variables = new Dictionary<string, ValeurFormule>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Both are per-run state: Executer(programme) replaces the result and zeroes the counter
        /// before each run.
        /// </summary>
        private ResultatFormule _resultat;
        private int _compteur;

        public FormuleEvaluateur(IContexteFormule contexte)
        {
            _contexte = contexte;
        }

        /// <summary>
        /// Parses the text, then runs it on a new evaluator, so no variables or result carry over
        /// between two calls.
        /// </summary>
        public static ResultatFormule Executer(string formule, IContexteFormule contexte)
        {
            ProgrammeFormule programme = FormuleParser.Analyser(formule);
            return new FormuleEvaluateur(contexte).Executer(programme);
        }

        /// <summary>
        /// Clears the previous run's variables, counter and result first, so one instance can be
        /// run again with another program.
        /// </summary>
        public ResultatFormule Executer(ProgrammeFormule programme)
        {
            _variables.Clear();
            _compteur = 0;
            _resultat = new ResultatFormule();
            ExecuterBloc(programme.Instructions);
            return _resultat;
        }

        /// <summary>
        /// A null list means an absent branch, such as a Si without Sinon, and does nothing.
        /// </summary>
        private void ExecuterBloc(List<InstructionFormule> instructions)
        {
            if (instructions == null)
            {
                return;
            }
            foreach (InstructionFormule instruction in instructions)
            {
                ExecuterInstruction(instruction);
            }
        }

        private void ExecuterInstruction(InstructionFormule instruction)
        {
            // The counter is incremented before the instruction runs, so the 200001st instruction
            // of a run throws, whatever its kind.
            if (++_compteur > MaxInstructions)
            {
                throw new FormuleException("Formule interrompue : trop d'instructions exécutées (boucle infinie ?).");
            }

            switch (instruction)
            {
                // The value is stored as a variable even when the name is Resultat, so later reads
                // of Resultat return it.
                case InstrAffectation a:
                    {
                        ValeurFormule valeur = Evaluer(a.Valeur);
                        _variables[a.Variable] = valeur;
                        if (string.Equals(a.Variable, NomResultat, StringComparison.OrdinalIgnoreCase))
                        {
                            _resultat.ResultatAffecte = true;
                            _resultat.Resultat = valeur;
                        }
                        break;
                    }
                // The value is evaluated only so its errors surface; the result is discarded.
                case InstrMiseEnForme mef:
                    Evaluer(mef.Valeur);
                    break;
                case InstrExpression ins:
                    EvaluerInstructionExpression(ins.Expression);
                    break;
                case InstrSi si:
                    // The condition is converted with EnBooleen, so any value type can serve as a
                    // test.
                    if (Evaluer(si.Condition).EnBooleen())
                    {
                        ExecuterBloc(si.Alors);
                    }
                    else
                    {
                        ExecuterBloc(si.Sinon);
                    }
                    break;
                case InstrSuivant suivant:
                    // Premiere branche verifiee ; l'absence de condition tient lieu de Autre.
                    foreach (ClauseSuivant clause in suivant.Clauses)
                    {
                        // Clauses are tested in order and the loop breaks after the first body
                        // run; if none match, nothing runs.
                        if (clause.Condition == null || Evaluer(clause.Condition).EnBooleen())
                        {
                            ExecuterBloc(clause.Corps);
                            break;
                        }
                    }
                    break;
                case InstrPour pour:
                    {
                        // Both bounds are evaluated once, before the first iteration, so a body
                        // that changes them does not change the number of turns.
                        decimal debut = Evaluer(pour.Debut).EnNombre();
                        decimal fin = Evaluer(pour.Fin).EnNombre();
                        // The step is always 1 or -1, chosen by direction. For debut 3 and fin 1
                        // the step is -1 and the variable takes 3, 2, then 1.
                        decimal pas = debut <= fin ? 1m : -1m;
                        for (decimal i = debut; pas > 0 ? i <= fin : i >= fin; i += pas)
                        {
                            // The loop runs on the local i and rewrites the variable at each turn,
                            // so an assignment to it in the body lasts only until the next turn.
                            _variables[pour.Variable] = ValeurFormule.DeNombre(i);
                            ExecuterBloc(pour.Corps);
                        }
                        break;
                    }
                default:
                    throw new FormuleException("Instruction non supportée : " + instruction.GetType().Name);
            }
        }

        /// <summary>
        /// Alerte is handled here only as a statement; inside an expression it goes through
        /// EvaluerAppel like any other function.
        /// </summary>
        private void EvaluerInstructionExpression(ExpressionFormule expression)
        {
            if (expression is ExprAppel appel && string.Equals(appel.Nom, "Alerte", StringComparison.OrdinalIgnoreCase))
            {
                // Only the first argument is used; with no argument the message is empty.
                string message = appel.Arguments.Count > 0 ? Evaluer(appel.Arguments[0]).EnTexte() : string.Empty;
                _resultat.Alertes.Add(message);
                // The message is both recorded in the result's alerts and passed to the standard
                // function; the call's return value is dropped.
                FonctionsStandard.Appeler("Alerte", new List<ValeurFormule> { ValeurFormule.DeTexte(message) });
                return;
            }
            Evaluer(expression);
        }

        /// <summary>
        /// Public so that other code can evaluate a single expression against this evaluator's
        /// current variables and context.
        /// </summary>
        public ValeurFormule Evaluer(ExpressionFormule expression)
        {
            switch (expression)
            {
                case ExprLitteral l:
                    return l.Valeur;
                case ExprIdentifiant id:
                    return EvaluerIdentifiant(id.Nom);
                case ExprAppel appel:
                    return EvaluerAppel(appel);
                case ExprReference reference:
                    return EvaluerReference(reference);
                case ExprUnaire un:
                    return EvaluerUnaire(un);
                case ExprBinaire bin:
                    return EvaluerBinaire(bin);
                default:
                    throw new FormuleException("Expression non supportée : " + expression.GetType().Name);
            }
        }

        private ValeurFormule EvaluerIdentifiant(string nom)
        {
            // Variables are checked first, so a variable shadows a function, a context name or a
            // constant of the same name.
            if (_variables.TryGetValue(nom, out ValeurFormule valeur))
            {
                return valeur;
            }
            // Une fonction reconnue employee sans ses parentheses est appelee sans argument.
            if (FonctionsStatistiques.Contient(nom))
            {
                throw new FormuleStatistiqueException(nom);
            }
            if (FonctionsStandard.Contient(nom))
            {
                return FonctionsStandard.Appeler(nom, Array.Empty<ValeurFormule>());
            }
            // The context is asked with an empty object name and no arguments, as for an
            // unqualified field.
            if (_contexte != null && _contexte.TryResoudre(string.Empty, nom, Array.Empty<ValeurFormule>(), out ValeurFormule valeurContexte))
            {
                return valeurContexte;
            }
            if (ConstantesFormule.TryObtenir(nom, out ValeurFormule valeurConstante))
            {
                return valeurConstante;
            }
            // An unresolved bare name yields a null value instead of an error, unlike an unknown
            // function call.
            return ValeurFormule.Nulle;
        }

        private ValeurFormule EvaluerAppel(ExprAppel appel)
        {
            // Arguments are evaluated before the name is checked, so an error inside an argument
            // is reported ahead of an unknown or statistical function.
            List<ValeurFormule> arguments = EvaluerArguments(appel.Arguments);
            if (FonctionsStatistiques.Contient(appel.Nom))
            {
                throw new FormuleStatistiqueException(appel.Nom);
            }
            if (FonctionsStandard.Contient(appel.Nom))
            {
                return FonctionsStandard.Appeler(appel.Nom, arguments);
            }
            if (_contexte != null && _contexte.TryResoudre(string.Empty, appel.Nom, arguments, out ValeurFormule valeurContexte))
            {
                return valeurContexte;
            }
            // A call resolved neither by the standard functions nor by the context throws instead
            // of returning null.
            throw new FormuleIdentifiantException("Fonction inconnue : '" + appel.Nom + "'.");
        }

        private ValeurFormule EvaluerReference(ExprReference reference)
        {
            // A reference written without an argument list gets an empty list, so later code never
            // sees null arguments.
            List<ValeurFormule> arguments = reference.Arguments == null ? new List<ValeurFormule>() : EvaluerArguments(reference.Arguments);
            string membre = reference.Membre;

            // Formatting members are tested first, so they return null even when no context is
            // set.
            if (EstMembreMiseEnForme(membre))
            {
                // Style / CouleurCrayon / CouleurFond : sans effet.
                return ValeurFormule.Nulle;
            }
            // The two InfoLib members are answered through dedicated context methods, not through
            // TryResoudre.
            if (string.Equals(membre, "InfoLibValeur", StringComparison.OrdinalIgnoreCase))
            {
                return LireInfoLib(arguments, true, reference.ToString());
            }
            if (string.Equals(membre, "InfoLibIntitule", StringComparison.OrdinalIgnoreCase))
            {
                return LireInfoLib(arguments, false, reference.ToString());
            }
            // Statistical members are rejected before the context is consulted, even if the
            // context could resolve them.
            if (FonctionsStatistiques.Contient(membre))
            {
                throw new FormuleStatistiqueException(membre);
            }
            // Apart from formatting and statistical members, a qualified reference needs a
            // context.
            if (_contexte == null)
            {
                throw new FormuleIdentifiantException("Identifiant '" + reference + "' : aucun contexte d'évaluation.");
            }
            if (_contexte.TryResoudre(reference.Objet, membre, arguments, out ValeurFormule valeur))
            {
                return valeur;
            }
            throw new FormuleIdentifiantException($"Identifiant inconnu ou non couvert dans le contexte {_contexte.NomObjet} : '{reference}'.");
        }

        /// <summary>
        /// The flag valeur selects the value of the free information when true and its label when
        /// false.
        /// </summary>
        private ValeurFormule LireInfoLib(List<ValeurFormule> args, bool valeur, string reference)
        {
            // The argument count is checked before the context, so a wrong count is reported even
            // without a context.
            if (args.Count != 1)
            {
                throw new FormuleException("'" + reference + "' attend 1 argument (position CB_Pos).");
            }
            // The position is truncated toward zero: 2.9 gives 2 and -1.5 gives -1.
            int position = (int)Math.Truncate(args[0].EnNombre());
            if (_contexte == null)
            {
                throw new FormuleIdentifiantException("'" + reference + "' : aucun contexte d'évaluation.");
            }
            // The out variable v is declared in the first branch of the conditional and reused by
            // the second.
            bool trouve = valeur ? _contexte.TryInfoLibValeur(position, out ValeurFormule v) : _contexte.TryInfoLibIntitule(position, out v);
            if (!trouve)
            {
                throw new FormuleIdentifiantException($"Information libre en position {position} introuvable pour la table {_contexte.Table}.");
            }
            return v;
        }

        private static bool EstMembreMiseEnForme(string membre)
        {
            return string.Equals(membre, "Style", StringComparison.OrdinalIgnoreCase)
                || string.Equals(membre, "CouleurCrayon", StringComparison.OrdinalIgnoreCase)
                || string.Equals(membre, "CouleurFond", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Evaluates left to right into a list sized to the number of expressions.
        /// </summary>
        private List<ValeurFormule> EvaluerArguments(List<ExpressionFormule> expressions)
        {
            List<ValeurFormule> valeurs = new List<ValeurFormule>(expressions.Count);
            foreach (ExpressionFormule expression in expressions)
            {
                valeurs.Add(Evaluer(expression));
            }
            return valeurs;
        }

        /// <summary>
        /// The operand is evaluated once and then converted as the operator needs: to a number for
        /// '-' and 'abs', to a boolean for 'non'.
        /// </summary>
        private ValeurFormule EvaluerUnaire(ExprUnaire un)
        {
            ValeurFormule operande = Evaluer(un.Operande);
            switch (un.Operateur)
            {
                case "-":
                    return ValeurFormule.DeNombre(-operande.EnNombre());
                case "abs":
                    return ValeurFormule.DeNombre(Math.Abs(operande.EnNombre()));
                case "non":
                    return ValeurFormule.DeBooleen(!operande.EnBooleen());
                default:
                    throw new FormuleException("Opérateur unaire non supporté : '" + un.Operateur + "'.");
            }
        }

        private ValeurFormule EvaluerBinaire(ExprBinaire bin)
        {
            switch (bin.Operateur)
            {
                // These use C#'s short-circuit && and ||, so the right operand is not evaluated,
                // and cannot throw, once the left decides the result.
                case "et":
                    return ValeurFormule.DeBooleen(Evaluer(bin.Gauche).EnBooleen() && Evaluer(bin.Droite).EnBooleen());
                case "ou":
                    return ValeurFormule.DeBooleen(Evaluer(bin.Gauche).EnBooleen() || Evaluer(bin.Droite).EnBooleen());
            }

            // Every other operator evaluates both sides, left before right.
            ValeurFormule gauche = Evaluer(bin.Gauche);
            ValeurFormule droite = Evaluer(bin.Droite);

            switch (bin.Operateur)
            {
                case "&":
                    // Concatenates the text forms of any two values, numbers and dates included.
                    return ValeurFormule.DeTexte(gauche.EnTexte() + droite.EnTexte());
                case "+":
                    // Date plus a non-date adds whole days: a date + 2.7 adds 2 days. Date plus
                    // date falls through to numeric addition.
                    if (gauche.Type == TypeValeurFormule.Date && droite.Type != TypeValeurFormule.Date)
                    {
                        return ValeurFormule.DeDate(gauche.EnDate().AddDays((double)Math.Truncate(droite.EnNombre())));
                    }
                    if (gauche.Type == TypeValeurFormule.Texte && droite.Type == TypeValeurFormule.Texte)
                    {
                        // Two texts are joined, so '+' on texts acts like '&'.
                        return ValeurFormule.DeTexte(gauche.EnTexte() + droite.EnTexte());
                    }
                    return ValeurFormule.DeNombre(gauche.EnNombre() + droite.EnNombre());
                case "-":
                    if (gauche.Type == TypeValeurFormule.Date && droite.Type == TypeValeurFormule.Date)
                    {
                        // Only the date parts are subtracted, so the times of day are ignored and
                        // the result is a whole number of days.
                        return ValeurFormule.DeNombre((decimal)(gauche.EnDate().Date - droite.EnDate().Date).TotalDays);
                    }
                    if (gauche.Type == TypeValeurFormule.Date)
                    {
                        // Date minus a non-date removes whole days, truncated as for '+'.
                        return ValeurFormule.DeDate(gauche.EnDate().AddDays(-(double)Math.Truncate(droite.EnNombre())));
                    }
                    return ValeurFormule.DeNombre(gauche.EnNombre() - droite.EnNombre());
                case "*":
                    return ValeurFormule.DeNombre(gauche.EnNombre() * droite.EnNombre());
                case "/":
                    {
                        decimal diviseur = droite.EnNombre();
                        if (diviseur == 0)
                        {
                            throw new FormuleException("Division par zéro.");
                        }
                        return ValeurFormule.DeNombre(gauche.EnNombre() / diviseur);
                    }
                case "div":
                    {
                        decimal diviseur = droite.EnNombre();
                        if (diviseur == 0)
                        {
                            throw new FormuleException("Division entière par zéro.");
                        }
                        // The quotient is truncated toward zero: -7 div 2 gives -3.5 and then -3.
                        return ValeurFormule.DeNombre(Math.Truncate(gauche.EnNombre() / diviseur));
                    }
                case "mod":
                    {
                        decimal diviseur = droite.EnNombre();
                        if (diviseur == 0)
                        {
                            throw new FormuleException("Modulo par zéro.");
                        }
                        // C#'s decimal % keeps the sign of the dividend: -7 mod 2 gives -1.
                        return ValeurFormule.DeNombre(gauche.EnNombre() % diviseur);
                    }
                case "puis":
                    // The power is computed in double, so decimal precision is lost for large or
                    // fractional operands.
                    return ValeurFormule.DeNombre(Math.Pow((double)gauche.EnNombre(), (double)droite.EnNombre()));
                case "=":
                    // All six comparisons share Comparer, so they follow its rules for mixed
                    // types.
                    return ValeurFormule.DeBooleen(Comparer(gauche, droite) == 0);
                case "<>":
                    return ValeurFormule.DeBooleen(Comparer(gauche, droite) != 0);
                case "<":
                    return ValeurFormule.DeBooleen(Comparer(gauche, droite) < 0);
                case "<=":
                    return ValeurFormule.DeBooleen(Comparer(gauche, droite) <= 0);
                case ">":
                    return ValeurFormule.DeBooleen(Comparer(gauche, droite) > 0);
                case ">=":
                    return ValeurFormule.DeBooleen(Comparer(gauche, droite) >= 0);
                default:
                    throw new FormuleException("Opérateur non supporté : '" + bin.Operateur + "'.");
            }
        }

        /// <summary>
        /// The type rules are tried in a fixed order: a date on either side wins, then a boolean on
        /// either side, then text rules, then numbers.
        /// </summary>
        private static int Comparer(ValeurFormule gauche, ValeurFormule droite)
        {
            if (gauche.Type == TypeValeurFormule.Date || droite.Type == TypeValeurFormule.Date)
            {
                // A date on either side forces both values through EnDate.
                return gauche.EnDate().CompareTo(droite.EnDate());
            }
            if (gauche.Type == TypeValeurFormule.Booleen || droite.Type == TypeValeurFormule.Booleen)
            {
                return gauche.EnBooleen().CompareTo(droite.EnBooleen());
            }
            bool gaucheTexte = gauche.Type == TypeValeurFormule.Texte;
            bool droiteTexte = droite.Type == TypeValeurFormule.Texte;
            if (gaucheTexte && droiteTexte)
            {
                // Texte/texte numerique compare numeriquement (CB_NumeroCompte = 90),
                // sinon comparaison de chaines insensible a la casse.
                if (ValeurFormule.TryParseNombre(gauche.EnTexte(), out decimal ga) && ValeurFormule.TryParseNombre(droite.EnTexte(), out decimal da))
                {
                    return ga.CompareTo(da);
                }
                return string.Compare(gauche.EnTexte(), droite.EnTexte(), StringComparison.OrdinalIgnoreCase);
            }
            // A non-empty, non-numeric text on one side makes the whole comparison textual, the
            // other side converted with EnTexte: "abc" against 5 compares "abc" with the text of
            // 5.
            if (gaucheTexte && !ValeurFormule.TryParseNombre(gauche.EnTexte(), out _) && !string.IsNullOrEmpty(gauche.EnTexte()))
            {
                return string.Compare(gauche.EnTexte(), droite.EnTexte(), StringComparison.OrdinalIgnoreCase);
            }
            if (droiteTexte && !ValeurFormule.TryParseNombre(droite.EnTexte(), out _) && !string.IsNullOrEmpty(droite.EnTexte()))
            {
                return string.Compare(gauche.EnTexte(), droite.EnTexte(), StringComparison.OrdinalIgnoreCase);
            }
            // What is left, numbers or numeric or empty texts, is compared by numeric value.
            return gauche.EnNombre().CompareTo(droite.EnNombre());
        }
    }

    /// <summary>Exception levée par le lexeur, l'analyseur ou l'évaluateur de formules.</summary>
    public class FormuleException : Exception
    {
        /// <summary>Position (caractère) dans la formule d'origine, -1 si inconnue.</summary>
        public int Position { get; }

        /// <summary>
        /// The position defaults to -1 when the thrower has no source position, as with every
        /// evaluator error above.
        /// </summary>
        public FormuleException(string message, int position = -1) : base(message)
        {
            Position = position;
        }
    }

    public class FormuleSyntaxeException : FormuleException
    {
        /// <summary>
        /// Adds a fixed prefix to the message so syntax errors read distinctly while keeping the
        /// position.
        /// </summary>
        public FormuleSyntaxeException(string message, int position = -1) : base("Erreur de syntaxe : " + message, position)
        {
        }
    }

    /// <summary>Les fonctions statistiques ne sont pas évaluées.</summary>
    public class FormuleStatistiqueException : FormuleException
    {
        /// <summary>
        /// The rejected function or member name, as it was written in the formula.
        /// </summary>
        public string Fonction { get; }

        public FormuleStatistiqueException(string fonction)
            : base("Fonction statistique non supportée en phase 1 : '" + fonction + "'")
        {
            Fonction = fonction;
        }
    }

    public class FormuleIdentifiantException : FormuleException
    {
        /// <summary>
        /// Raised for unresolved names and references; no position is passed.
        /// </summary>
        public FormuleIdentifiantException(string message) : base(message)
        {
        }
    }
}
