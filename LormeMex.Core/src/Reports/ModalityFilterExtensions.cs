namespace LormeMex.Core.Reports
{
    /// <summary>
    /// The value the API expects for a modality filter, and the label printed for it.
    /// </summary>
    public static class ModalityFilterExtensions
    {
        public static string ToApiValue(this ModalityFilter filter)
        {
            switch (filter)
            {
                case ModalityFilter.Lotteries: return "loterias";
                case ModalityFilter.Animals: return "animalitos";
                default: return "todos";
            }
        }

        public static string Label(this ModalityFilter filter)
        {
            switch (filter)
            {
                case ModalityFilter.Lotteries: return "Loterias";
                case ModalityFilter.Animals: return "Animalitos";
                // Null means no label. Callers print nothing for it.
                default: return null;
            }
        }
    }
}
