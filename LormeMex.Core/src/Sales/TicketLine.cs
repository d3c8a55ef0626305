/*
 * One bet on a SalesTicket. Index comes from the ticket's counter and is how server availability
 * finds the line. Available starts equal to Amount. Amount and the change mark can be set only
 * inside the assembly, while Available can be set publicly.
 */
namespace LormeMex.Core.Sales
{
    public sealed class TicketLine
    {
        public TicketLine(int index, int raffleId, string raffleShortName, string raffleName, string number, string displayName, string wildcardId, string wildcardName, decimal amount, int modality)
        {
            Index = index;
            RaffleId = raffleId;
            RaffleShortName = raffleShortName;
            RaffleName = raffleName;
            Number = number;
            DisplayName = displayName;
            WildcardId = wildcardId;
            WildcardName = wildcardName;
            Amount = amount;
            Available = amount;
            Modality = modality;
        }

        public int Index { get; }
        public int RaffleId { get; }
        public string RaffleShortName { get; }
        public string RaffleName { get; }
        public string Number { get; }
        public string DisplayName { get; }
        public string WildcardId { get; }
        public string WildcardName { get; }
        public decimal Amount { get; internal set; }
        public decimal Available { get; set; }
        public int Modality { get; }
        public bool IsMarkedForChange { get; internal set; }
        /// <summary>
        /// Modality 3 and above counts as animal, the same split that MinimumFor uses.
        /// </summary>
        public bool IsAnimal => Modality >= 3;
    }
}
