/*
 * Builds the ticket being sold. Lottery bets per raffle and number (per wildcard for stylized
 * lotteries), animal bets, terminals derived from triples and replenished bets all become
 * TicketLine entries. The add and change methods return a SalesValidationError or null, and their
 * checks run before any line changes, so a rejected call leaves the ticket as it was. Lines are
 * inserted at the front, so the list is newest first, and each line takes the next value of a
 * counter that only Clear resets. ValidateForProcessing checks minimums before submit, and
 * ApplyAvailability writes the server's per-line limits back by index.
 */
using System.Linq;
using System.Collections.Generic;
using LormeMex.Core.Lotteries;

namespace LormeMex.Core.Sales
{
    public sealed class SalesTicket
    {
        private readonly List<TicketLine> lines = new List<TicketLine>();
        /// <summary>
        /// This counter is not reused while lines remain, even after Remove, so Index stays unique
        /// for ApplyAvailability matching.
        /// </summary>
        private int nextIndex;

        public IReadOnlyList<TicketLine> Lines => lines;
        public bool IsEmpty => lines.Count == 0;
        /// <summary>
        /// Sums the requested Amount, not the Available amount the server granted.
        /// </summary>
        public decimal Total => lines.Sum(line => line.Amount);
        public bool HasMarkedLines => lines.Any(line => line.IsMarkedForChange);

        public SalesValidationError? AddLotteryBets(
            IReadOnlyList<Raffle> selectedRaffles,
            string numbersText,
            decimal amount,
            IReadOnlyList<LotteryNumber> wildcards,
            BetMinimums minimums)
        {
            // A stylized lottery needs at least one wildcard. This is checked before the amount,
            // so this error wins when both checks fail.
            if (selectedRaffles.Any(raffle => raffle.Modality == (int)ProductKind.StylizedLottery) && wildcards.Count == 0)
            {
                return new SalesValidationError("Debe seleccionar al menos un comodin.");
            }
            var amountError = ValidateAmount(amount, minimums.MinLottery, minimums, "El monto minimo de la jugada es de: " + AmountText.Plain(minimums.MinLottery) + " " + minimums.CurrencyCode);
            if (amountError is not null)
            {
                return amountError;
            }
            if (selectedRaffles.Count == 0)
            {
                return new SalesValidationError("No hay sorteos seleccionados");
            }
            var numbers = NumberEntry.PlayableNumbers(numbersText);
            if (numbers.Count == 0)
            {
                return new SalesValidationError("Ingrese al menos un número de 2 o 3 cifras.");
            }
            // Every raffle is checked against every number before the first insert, so one
            // disallowed raffle rejects the whole entry.
            foreach (var raffle in selectedRaffles)
            {
                var error = ValidateRafflePlays(raffle, numbers);
                if (error is not null)
                {
                    return error;
                }
            }
            foreach (var raffle in selectedRaffles)
            {
                // Stylized raffles get one line per wildcard and number, so 2 wildcards and 3
                // numbers give 6 lines. They accumulate only onto a line with the same wildcard.
                if (raffle.Modality == (int)ProductKind.StylizedLottery)
                {
                    foreach (var wildcard in wildcards)
                    {
                        foreach (var number in numbers)
                        {
                            AddOrAccumulate(raffle, number, wildcard.Id, wildcard.Name, amount, true);
                        }
                    }
                }
                else
                {
                    foreach (var number in numbers)
                    {
                        // Plain raffles carry an empty wildcard and accumulate onto any line with
                        // the same raffle and number.
                        AddOrAccumulate(raffle, number, string.Empty, string.Empty, amount, false);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Unlike lottery bets, animal bets never accumulate: repeating an animal adds a separate
        /// line. The modality comes from the product, not the raffle.
        /// </summary>
        public SalesValidationError? AddAnimalBets(
            IReadOnlyList<Raffle> selectedRaffles,
            int productModality,
            IReadOnlyList<LotteryNumber> animals,
            decimal amount,
            BetMinimums minimums)
        {
            var amountError = ValidateAmount(amount, minimums.MinAnimal, minimums, "Monto mínimo: " + AmountText.Plain(minimums.MinAnimal) + " " + minimums.CurrencyCode);
            if (amountError is not null)
            {
                return amountError;
            }
            if (selectedRaffles.Count == 0)
            {
                return new SalesValidationError("No hay sorteos seleccionados");
            }
            if (animals.Count == 0)
            {
                return new SalesValidationError("Seleccione al menos un animalito.");
            }
            foreach (var raffle in selectedRaffles)
            {
                foreach (var animal in animals)
                {
                    Insert(raffle.Id, raffle.ShortName, raffle.Name, animal.Id, animal.Name, string.Empty, string.Empty, amount, productModality);
                }
            }
            return null;
        }

        public SalesValidationError? AddTerminals(decimal amount, Func<int, Raffle?> findRaffle)
        {
            // The triples are snapshotted with ToList so that the inserts below do not disturb the
            // loop.
            var triples = lines.Where(line => !line.IsAnimal && line.Number.Length == PlayGenerators.TripleLength).ToList();
            foreach (var line in triples)
            {
                var raffle = findRaffle(line.RaffleId);
                // Only an explicit false blocks; a raffle the lookup cannot find passes.
                if (raffle?.SalesTerminal == false)
                {
                    return new SalesValidationError("Este sorteo no permite jugar terminales.", raffle.Name);
                }
            }
            foreach (var triple in triples)
            {
                // The terminal drops the first digit, so "123" gives "23". If "723" is also on the
                // ticket, the second triple finds the terminal just inserted and adds none.
                var terminal = triple.Number.Substring(1);
                if (!lines.Any(line => line.RaffleId == triple.RaffleId && line.Number == terminal && line.WildcardId == triple.WildcardId))
                {
                    // A positive amount applies to each terminal; otherwise each terminal copies
                    // its triple's amount.
                    Insert(
                        triple.RaffleId,
                        triple.RaffleShortName,
                        triple.RaffleName,
                        terminal,
                        terminal,
                        triple.WildcardId,
                        triple.WildcardName,
                        amount > 0 ? amount : triple.Amount,
                        triple.Modality);
                }
            }
            return null;
        }

        /// <summary>
        /// Inserts the bet as given, without validation or accumulation.
        /// </summary>
        public void AddReplenishedBet(int raffleId, string shortName, string raffleName, string number, string displayName, string wildcardId, string wildcardName, decimal amount, int modality) =>
            Insert(raffleId, shortName, raffleName, number, displayName, wildcardId, wildcardName, amount, modality);

        /// <summary>
        /// Removes by reference; the remaining lines keep their Index.
        /// </summary>
        public void Remove(TicketLine line) => lines.Remove(line);

        public void ToggleMark(TicketLine line) => line.IsMarkedForChange = !line.IsMarkedForChange;

        /// <summary>
        /// Every marked line must meet the minimum of its own modality, and amounts under 1 are
        /// rejected outright, a stricter floor than ValidateAmount's zero. On success Available is
        /// reset to the new amount and the marks are cleared.
        /// </summary>
        public SalesValidationError? ChangeMarkedAmount(decimal amount, BetMinimums minimums)
        {
            var selected = lines.Where(line => line.IsMarkedForChange).ToList();
            if (selected.Count == 0)
            {
                return new SalesValidationError("Selecciona al menos una jugada para cambiar el monto.", "¡Atención!");
            }
            if (amount < 1)
            {
                return new SalesValidationError("El monto es obligatorio");
            }
            if (selected.Any(line => IsBelowMinimum(line.Modality, amount, minimums)))
            {
                return new SalesValidationError("El monto ingresado (" + AmountText.Plain(amount) + " " + minimums.CurrencyCode + ") no cumple con el mínimo configurado.", "Monto no permitido");
            }
            foreach (var line in selected)
            {
                line.Amount = amount;
                line.Available = amount;
                line.IsMarkedForChange = false;
            }
            return null;
        }

        /// <summary>
        /// Checks run in this order: empty ticket, ticket total against MinTicket, then the first
        /// line, newest first, that is under its modality's minimum. For example, with MinTicket
        /// 10, lines of 4 and 5 fail on the total before any line is checked.
        /// </summary>
        public SalesValidationError? ValidateForProcessing(BetMinimums minimums)
        {
            if (IsEmpty)
            {
                return new SalesValidationError("No hay jugadas para cobrar.", "Ticket Vacío");
            }
            if (Total < minimums.MinTicket)
            {
                return new SalesValidationError("El monto mínimo por ticket es de " + AmountText.Fixed2(minimums.MinTicket) + " " + minimums.CurrencyCode + ".", "Monto mínimo no alcanzado");
            }
            var underMinimum = lines.FirstOrDefault(line => IsBelowMinimum(line.Modality, line.Amount, minimums));
            if (underMinimum is not null)
            {
                var product = underMinimum.IsAnimal ? "animalitos" : "loterías";
                return new SalesValidationError("La jugada mínima para " + product + " es de " + AmountText.Fixed2(minimums.MinimumFor(underMinimum.Modality)) + " " + minimums.CurrencyCode + ".", "Monto mínimo no alcanzado");
            }
            return null;
        }

        /// <summary>
        /// Lines are matched by Index. Entries with no matching line are ignored, and Amount is
        /// left unchanged.
        /// </summary>
        public void ApplyAvailability(IEnumerable<SaleAvailability> availability)
        {
            foreach (var item in availability)
            {
                var line = lines.FirstOrDefault(candidate => candidate.Index == item.Index);
                if (line is not null)
                {
                    line.Available = item.Available;
                }
            }
        }

        /// <summary>
        /// nextIndex restarts at 0 only here, once no line is left to share an index.
        /// </summary>
        public void Clear()
        {
            lines.Clear();
            nextIndex = 0;
        }

        /// <summary>
        /// Zero or negative amounts are always rejected. A minimum of 0 turns off the minimum
        /// check: minimum 5 rejects 4, but minimum 0 accepts 0.01.
        /// </summary>
        private static SalesValidationError? ValidateAmount(decimal amount, decimal minimum, BetMinimums minimums, string minimumMessage)
        {
            if (amount <= 0)
            {
                return new SalesValidationError("Debe ingresar monto.");
            }
            if (minimum > 0 && amount < minimum)
            {
                return new SalesValidationError(minimumMessage);
            }
            return null;
        }

        /// <summary>
        /// Applies the same zero-means-no-minimum rule, with the minimum chosen by modality through
        /// BetMinimums.MinimumFor.
        /// </summary>
        private static bool IsBelowMinimum(int modality, decimal amount, BetMinimums minimums)
        {
            var minimum = minimums.MinimumFor(modality);
            return minimum > 0 && amount < minimum;
        }

        /// <summary>
        /// Reports the first conflict found; only an explicit false blocks a number length.
        /// </summary>
        private static SalesValidationError? ValidateRafflePlays(Raffle raffle, IReadOnlyList<string> numbers)
        {
            foreach (var number in numbers)
            {
                if (number.Length == PlayGenerators.TerminalLength && raffle.SalesTerminal == false)
                {
                    return new SalesValidationError("Este sorteo no permite jugar terminales.", raffle.Name);
                }
                if (number.Length == PlayGenerators.TripleLength && raffle.SalesTriple == false)
                {
                    return new SalesValidationError("Este sorteo no permite jugar triples.", raffle.Name);
                }
            }
            return null;
        }

        /// <summary>
        /// Merging adds the amount and resets Available to the new total, so 5 plus 3 gives Amount
        /// and Available 8 and discards any earlier server availability.
        /// </summary>
        private void AddOrAccumulate(Raffle raffle, string number, string wildcardId, string wildcardName, decimal amount, bool matchWildcard)
        {
            var line = lines.FirstOrDefault(candidate =>
                candidate.RaffleId == raffle.Id &&
                candidate.Number == number &&
                (!matchWildcard || candidate.WildcardId == wildcardId));
            if (line is not null)
            {
                line.Amount += amount;
                line.Available = line.Amount;
            }
            else
            {
                Insert(raffle.Id, raffle.ShortName, raffle.Name, number, number, wildcardId, wildcardName, amount, raffle.Modality);
            }
        }

        /// <summary>
        /// New lines go to the front with the current counter value, and the counter then advances.
        /// </summary>
        private void Insert(int raffleId, string shortName, string raffleName, string number, string displayName, string wildcardId, string wildcardName, decimal amount, int modality)
        {
            lines.Insert(0, new TicketLine(nextIndex, raffleId, shortName, raffleName, number, displayName, wildcardId, wildcardName, amount, modality));
            nextIndex++;
        }
    }
}
