namespace BRALAVO.Formules
{
    /// <summary>
    /// Description d'une devise, exposée aux formules (intitulé, monnaie,
    /// sous-monnaie, sigle, code ISO, format et cours).
    /// </summary>
    public sealed class InfosDevise
    {
        /// <summary>Numéro de la devise (<c>.Numero</c>).</summary>
        public int Numero { get; set; }

        /// <summary>Libellé de la devise, ex : <c>Euro</c> (<c>.Intitule</c>).</summary>
        public string Intitule { get; set; } = string.Empty;

        /// <summary>Nom de la monnaie principale (<c>.Monnaie</c>).</summary>
        public string Monnaie { get; set; } = string.Empty;

        /// <summary>Nom de la sous-unité (<c>.SousMonnaie</c>).</summary>
        public string SousMonnaie { get; set; } = string.Empty;

        /// <summary>Symbole de la monnaie, ex : <c>€</c> (<c>.Sigle</c>).</summary>
        public string Sigle { get; set; } = string.Empty;

        /// <summary>Code ISO de la monnaie, ex : <c>EUR</c> (<c>.CodeISO</c>).</summary>
        public string CodeISO { get; set; } = string.Empty;

        /// <summary>Format d'affichage des montants (<c>.Format</c>).</summary>
        public string Format { get; set; } = string.Empty;

        /// <summary>Cours de change (<c>.Cours</c>).</summary>
        public decimal Cours { get; set; }
    }
}
