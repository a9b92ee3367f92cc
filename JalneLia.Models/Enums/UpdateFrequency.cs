namespace JalneLia.Models.Enums
{
    /// <summary>
    /// How early updates arrive, by ring: 0 is stable, 1 is insider fast.
    /// </summary>
    public class UpdateFrequency
    {
        public static UpdateFrequency StableFrequency { get; } = new UpdateFrequency(0);
        private static UpdateFrequency InsiderFastFrequency { get; } = new UpdateFrequency(1);

        private UpdateFrequency(int i_Ring)
        {
            Ring = i_Ring;
        }

        public int Ring { get; }

        /// <summary>
        /// An unknown ring falls back to stable.
        /// </summary>
        public static UpdateFrequency FromInt(int i_Ring)
        {
            return i_Ring == InsiderFastFrequency.Ring ? InsiderFastFrequency : StableFrequency;
        }
    }
}
