using LormeMex.Core.Tickets;

namespace LormeMex.Core.Replenish
{
    /// <summary>
    /// One sold play and what it becomes in the new raffle.
    /// </summary>
    public sealed class ReplenishLine
    {
        /// <summary>
        /// No manual change of the raffle: every play keeps the one it was sold in.
        /// </summary>
        public const int KeepOriginalRaffle = 0;

        public ReplenishLine(TicketDetailLine source)
        {
            Source = source;
            // The amount is copied once, so editing it leaves the sold play unchanged.
            Amount = source.Amount;
        }

        public TicketDetailLine Source { get; }

        /// <summary>
        /// The amount replayed, which is the sold play's amount until it is edited.
        /// </summary>
        public decimal Amount { get; set; }

        /// <summary>
        /// The raffle to send the play to, or <see cref="KeepOriginalRaffle"/> to keep the
        /// one it was sold in.
        /// </summary>
        public int TargetRaffleId { get; set; }

        public bool IsLottery
        {
            // Modality below 3 is a lottery, the complement of IsAnimal in the reports.
            get { return Source.Modality < 3; }
        }

        public string DisplayName
        {
            // Lotteries show the number. Animals show the name, or the number when the name is
            // null.
            get { return IsLottery ? Source.Number : Source.NumberName ?? Source.Number; }
        }

        public int EffectiveRaffleId
        {
            // Because 0 means "keep the original raffle", a raffle with Id 0 can never be chosen
            // as a target.
            get { return TargetRaffleId == KeepOriginalRaffle ? Source.RaffleId : TargetRaffleId; }
        }
    }
}
