using System.Globalization;
using System.Text.RegularExpressions;
using MelnoVel.Core.Models;

namespace MelnoVel.Core.Hands;

/// <summary>
/// <para>
/// Parseur d'historiques main par main PokerStars et Winamax.
/// </para>
/// <para>
/// <see cref="ParseFile"/> lit un fichier entier et compte les mains qu'il ne peut pas lire,
/// sans jamais s'arrêter sur l'une d'elles. <see cref="Parse"/> lit un bloc — une main —,
/// relève cartes, actions, gains et mains montrées, et rend null ce qui ne peut pas être
/// analysé (autre jeu que le hold'em, omaha, aucun joueur à qui les cartes sont distribuées).
/// </para>
/// </summary>
public static class HandHistoryParser
{
	private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

	private static readonly Regex StarsHeader = new(
		@"^PokerStars (?:Zoom |Home Game )?(?:Hand|Game) #(\d+):\s*(.*?)\s+-\s+(\d{4}/\d{2}/\d{2} \d{1,2}:\d{2}:\d{2})",
		RegexOptions.Compiled);

	private static readonly Regex WinamaxHeader = new(
		@"^Winamax Poker - (.*?) - HandId: #([\w-]+) - (.*?)\(([^)]*)\) - (\d{4}/\d{2}/\d{2} \d{1,2}:\d{2}:\d{2})",
		RegexOptions.Compiled);

	private static readonly Regex StarsTable = new(
		@"^Table '.*?' (\d+)-max(?: \(.*?\))? Seat #(\d+) is the button",
		RegexOptions.Compiled);

	private static readonly Regex WinamaxTable = new(
		@"^Table: '.*?' (\d+)-max .*?Seat #(\d+) is the button",
		RegexOptions.Compiled);

	private static readonly Regex SeatLine = new(
		@"^Seat (\d+): (.+?) \(([^,)\s]+)(?: in chips)?[^)]*\)", RegexOptions.Compiled);

	private static readonly Regex Dealt = new(@"^Dealt to (.+?) \[([^\]]+)\]", RegexOptions.Compiled);

	private static readonly Regex Street = new(
		@"^\*\*\* (FLOP|TURN|RIVER) \*\*\*(.*)$", RegexOptions.Compiled);

	private static readonly Regex Brackets = new(@"\[([^\]]*)\]", RegexOptions.Compiled);

	private static readonly Regex Number = new(@"[-+]?\d[\d,]*(?:\.\d+)?", RegexOptions.Compiled);

	/// <summary>
	/// Un fichier entier : ses mains lues, et le nombre de blocs illisibles ou non analysables.
	/// </summary>
	public static (List<ParsedHand> Hands, int Garbled) ParseFile(string text)
	{
		List<ParsedHand> hands = [];
		var garbled = 0;

		foreach (var block in Split(text))
		{
			try
			{
				var hand = Parse(block);

				if (hand is not null)
				{
					hands.Add(hand);
				}
				else
				{
					garbled++;
				}
			}
			catch (FormatException)
			{
				// Un montant illisible : la main compte parmi les illisibles.
				garbled++;
			}
		}

		return (hands, garbled);
	}

	/// <summary>
	/// Découpe le texte en blocs : chacun commence à un en-tête PokerStars ou Winamax en début
	/// de ligne ; les blocs vides sont écartés.
	/// </summary>
	public static IEnumerable<string> Split(string text)
	{
		var lines = text.Replace("\r\n", "\n").TrimStart('\uFEFF').Split('\n');
		var current = new List<string>();

		foreach (var raw in lines)
		{
			// A byte order mark can also start a line inside the text, as when files are joined.
			var line = raw.TrimStart('\uFEFF');

			// Text before the first header becomes its own block. Parse rejects it, and it counts
			// as unreadable.
			if (line.StartsWith("PokerStars ")
				|| line.StartsWith("Winamax Poker - "))
			{
				if (current.Any(l => l.Trim().Length > 0))
				{
					yield return string.Join("\n", current).Trim();
					current.Clear();
				}
			}

			current.Add(line);
		}

		if (current.Any(l => l.Trim().Length > 0))
		{
			yield return string.Join("\n", current).Trim();
		}
	}

	/// <summary>Le montant d'un texte, devises et séparateurs de milliers écartés.</summary>
	public static decimal Amount(string s)
	{
		var m = Number.Match(s.Replace("€", "").Replace("$", "").Replace("£", ""));

		if (!m.Success)
		{
			throw new FormatException($"Montant illisible : {s}");
		}

		// A comma is taken as a thousands separator: "1,250" gives 1250.
		return decimal.Parse(m.Value.Replace(",", ""), NumberStyles.Float, Inv);
	}

	/// <summary>Un bloc → la main, ou null si elle n'est pas échantillonnable pour l'analyse.</summary>
	public static ParsedHand? Parse(string block)
	{
		var lines = block.Split('\n')
			.Select(l => l.TrimEnd())
			.Where(l => l.Length > 0)
			.ToList();

		if (lines.Count == 0)
		{
			return null;
		}

		ParsedHand hand;
		var lineIndex = 0;

		var stars = StarsHeader.Match(lines[0]);

		if (stars.Success)
		{
			var rest = stars.Groups[2].Value;
			// Without "(x/y)", the groups are empty and Amount throws. ParseFile then counts the
			// hand as unreadable.
			var blinds = Regex.Match(rest, @"\(([^)]*?)/([^)]*?)\)").Groups;
			var tournament = rest.Contains("Tournament #");

			hand = new ParsedHand
			{
				Site = HandSite.PokerStars,
				HandId = stars.Groups[1].Value,
				Raw = block,
				Tournament = tournament,
				TournamentId = tournament
					? Regex.Match(rest, @"Tournament #(\d+)").Groups[1].Value
					: null,
				Game = rest,
				Currency = rest.Contains("EUR") || rest.Contains('€')
					? "€"
					: (rest.Contains("USD") || rest.Contains('$') ? "$" : string.Empty),
				SmallBlind = Amount(blinds[1].Value),
				BigBlind = Amount(blinds[2].Value.Split(' ')[0]),
				PlayedAt = DateTime.ParseExact(stars.Groups[3].Value, "yyyy/MM/dd H:mm:ss", Inv),
				MaxSeats = Table(lines, StarsTable).MaxSeats,
				ButtonSeat = Table(lines, StarsTable).ButtonSeat,
			};
		}
		else
		{
			var winamax = WinamaxHeader.Match(lines[0]);

			if (!winamax.Success)
			{
				return null;
			}

			// Three levels are ante/small/big and two are small/big; e.g. "10/50/100" gives an
			// ante of 10. An unreadable level throws, and the hand counts as unreadable.
			var levels = winamax.Groups[4].Value.Split('/').Select(Amount).ToArray();

			if (levels.Length < 2)
			{
				return null; // niveaux mal formés.
			}

			hand = new ParsedHand
			{
				Site = HandSite.Winamax,
				HandId = winamax.Groups[2].Value,
				Raw = block,
				Tournament = !winamax.Groups[1].Value.Contains("CashGame"),
				TournamentId = winamax.Groups[1].Value.Contains("CashGame")
					? null
					: Regex.Match(winamax.Groups[1].Value, @"\((\d+)\)").Groups[1].Value,
				Game = winamax.Groups[1].Value.Trim() + " - " + winamax.Groups[3].Value.Trim(),
				Currency = winamax.Groups[4].Value.Contains('€') ? "€" : string.Empty,
				Ante = levels.Length >= 3 ? levels[0] : 0m,
				SmallBlind = levels[^2],
				BigBlind = levels[^1],
				PlayedAt = DateTime.ParseExact(winamax.Groups[5].Value, "yyyy/MM/dd H:mm:ss", Inv),
				MaxSeats = Table(lines, WinamaxTable).MaxSeats,
				ButtonSeat = Table(lines, WinamaxTable).ButtonSeat,
			};
		}

		// Hold'em seulement, Omaha exclu.
		if (!hand.Game.Contains("Hold", StringComparison.OrdinalIgnoreCase)
			|| hand.Game.Contains("Omaha", StringComparison.OrdinalIgnoreCase))
		{
			return null;
		}

		if (hand.BigBlind <= 0)
		{
			return null; // pas de grosse blinde lisible.
		}

		// lineIndex starts past the header; seats are read only up to the first "***" line.
		for (lineIndex++; lineIndex < lines.Count && !lines[lineIndex].StartsWith("***"); lineIndex++)
		{
			var seat = SeatLine.Match(lines[lineIndex]);

			if (seat.Success
				&& !lines[lineIndex].Contains("out of hand")
				&& !lines[lineIndex].Contains("sitting out"))
			{
				hand.Seats.Add(new HandSeat(
					int.Parse(seat.Groups[1].Value),
					seat.Groups[2].Value,
					Amount(seat.Groups[3].Value)));
			}
		}

		if (hand.Seats.Count < 2)
		{
			return null;
		}

		// Longest names first, so a player whose name begins with another player's name (e.g.
		// "Bob" and "Bob 2") is not matched as the shorter one.
		var names = hand.Seats.Select(s => s.Name).OrderByDescending(n => n.Length).ToList();
		var street = HandStreet.Preflop;
		var streetIn = new Dictionary<string, decimal>();
		var summary = false;

		foreach (var line in lines.Skip(1))
		{
			if (line.StartsWith("*** SUMMARY"))
			{
				summary = true;
				// Nothing after SUMMARY is read, so winnings and shown cards come only from the
				// hand body.
				continue;
			}

			if (summary)
			{
				continue; // le résumé est ignoré.
			}

			var dealt = Dealt.Match(line);

			if (dealt.Success)
			{
				var cards = dealt.Groups[2].Value.Trim();

				// Seules les premières cartes distribuées désignent le joueur analysé.
				if (cards.Length > 0 && hand.HeroCards.Count == 0)
				{
					hand.Hero = dealt.Groups[1].Value;
					hand.HeroCards.AddRange(Card.ParseMany(cards));
				}

				continue;
			}

			var board = Street.Match(line);

			if (board.Success)
			{
				street = board.Groups[1].Value switch
				{
					"FLOP" => HandStreet.Flop,
					"TURN" => HandStreet.Turn,
					_ => HandStreet.River,
				};
				// Every bracket is read, so "[Ah Kd 2c] [7s]" gives four cards and replaces the
				// board. The board ends with the last street's full list.
				var all = Brackets.Matches(board.Groups[2].Value)
					.SelectMany(b => Card.ParseMany(b.Groups[1].Value))
					.ToList();
				hand.Board.Clear();
				hand.Board.AddRange(all);
				// Bet totals restart on each street, so a later "raises … to" is measured from
				// zero.
				streetIn.Clear();
				continue;
			}

			if (line.StartsWith("***"))
			{
				continue;
			}

			// Returned amounts add up per name across the hand.
			if (line.StartsWith("Uncalled bet"))
			{
				var uncalled = Regex.Match(line, @"\(([^)]+)\) returned to (.+)$");

				if (uncalled.Success)
				{
					hand.Returned[uncalled.Groups[2].Value] =
						hand.Returned.GetValueOrDefault(uncalled.Groups[2].Value) + Amount(uncalled.Groups[1].Value);
				}

				continue;
			}

			// The name must be followed by ": " or a space, so a name that only begins the line's
			// first word does not match.
			var player = names.FirstOrDefault(n => line.StartsWith(n + ": ") || line.StartsWith(n + " "));

			if (player is null)
			{
				continue;
			}

			// Le reste de la ligne, sans le nom du joueur ni le ":".
			var rest = line[player.Length..].TrimStart(':').Trim();

			if (rest.StartsWith("collected "))
			{
				hand.Collected[player] = hand.Collected.GetValueOrDefault(player)
					+ Amount(rest["collected ".Length..]);
			}
			else if (rest.StartsWith("shows "))
			{
				var cards = Brackets.Match(rest);

				if (cards.Success)
				{
					try
					{
						hand.Shown[player] = Card.ParseMany(cards.Groups[1].Value).ToList();
					}
					catch (FormatException)
					{
						// Un "shows" mal formé reste une main intacte.
					}
				}
			}
			else
			{
				var prior = streetIn.GetValueOrDefault(player);
				var action = ParseAction(rest, street, player, prior);

				if (action is not null)
				{
					// Les antes ne comptent pas dans la mise du tour.
					if (action.Kind != HandActionKind.Ante)
					{
						streetIn[player] = action.StreetTotal;
					}

					hand.Actions.Add(action);
				}
			}
		}

		// Only a three-level Winamax header sets an ante, so PokerStars antes come from posted
		// lines.
		if (hand.Ante == 0m)
		{
			// Sans ante dans l'en-tête : la plus forte ante postée.
			var posted = hand.Actions
				.Where(a => a.Kind == HandActionKind.Ante)
				.Select(a => a.Added)
				.DefaultIfEmpty(0m)
				.Max();

			if (posted > 0)
			{
				hand.Ante = posted;
			}
		}

		// A hand with no known hero cards is dropped, and ParseFile counts it among the unreadable
		// ones.
		return hand.Hero is null ? null : hand;
	}

	private static (int MaxSeats, int ButtonSeat) Table(List<string> lines, Regex table)
	{
		// The table line is searched only in the first four lines. Without it, 9 seats and button
		// 0 are used.
		foreach (var line in lines.Take(4))
		{
			var m = table.Match(line);

			if (m.Success)
			{
				return (int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value));
			}
		}

		return (9, 0);
	}

	private static HandAction? ParseAction(string rest, HandStreet street, string player, decimal before)
	{
		var allIn = rest.Contains("all-in");

		if (rest.StartsWith("posts the ante")
			|| rest.StartsWith("posts ante"))
		{
			return new HandAction(
				street, player, HandActionKind.Ante, Amount(rest.Split("ante")[1]), before, allIn);
		}

		if (rest.StartsWith("posts small & big blinds"))
		{
			var amount = Amount(rest["posts small & big blinds".Length..]);
			// A dead small blind posted with the big blind is recorded as one big blind with the
			// total amount.
			return new HandAction(street, player, HandActionKind.BigBlind, amount, before + amount, allIn);
		}
		if (rest.StartsWith("posts small blind"))
		{
			var amount = Amount(rest["posts small blind".Length..]);
			return new HandAction(street, player, HandActionKind.SmallBlind, amount, before + amount, allIn);
		}

		if (rest.StartsWith("posts big blind"))
		{
			var amount = Amount(rest["posts big blind".Length..]);
			return new HandAction(street, player, HandActionKind.BigBlind, amount, before + amount, allIn);
		}

		if (rest.StartsWith("folds"))
		{
			return new HandAction(street, player, HandActionKind.Fold, 0m, before, false);
		}
		if (rest.StartsWith("checks"))
		{
			return new HandAction(street, player, HandActionKind.Check, 0m, before, false);
		}

		if (rest.StartsWith("calls "))
		{
			var amount = Amount(rest["calls ".Length..]);
			return new HandAction(street, player, HandActionKind.Call, amount, before + amount, allIn);
		}

		if (rest.StartsWith("bets "))
		{
			var amount = Amount(rest["bets ".Length..]);
			return new HandAction(street, player, HandActionKind.Bet, amount, before + amount, allIn);
		}

		if (rest.StartsWith("raises "))
		{
			// Avec " to ", le montant qui suit est le total de la mise ; sans lui, la relance
			// s'ajoute à ce que le joueur a déjà misé dans le tour.
			decimal to;
			var toMatch = Regex.Match(rest, @" to (\S+)");

			if (toMatch.Success)
			{
				to = Amount(toMatch.Groups[1].Value);
			}
			else
			{
				// Without " to ", the amount is added to what was already in; e.g. 20 in, "raises
				// 40" gives a total of 60 and 40 added.
				to = before + Amount(rest["raises ".Length..]);
			}

			// Added is the total minus what the player had in before; e.g. 20 in, "raises 40 to
			// 100" adds 80.
			return new HandAction(
				street, player, HandActionKind.Raise, to - before, to, allIn);
		}

		return null; // toute autre ligne n'est pas une action.
	}
}

/// <summary>
/// Un import de mains enregistré.
/// </summary>
public sealed record HandImportInfo(long Id, DateTimeOffset ImportedAt, string Source, int Hands);

/// <summary>
/// Le bilan d'un import.
/// </summary>
public sealed record HandImportResult(
    long? ImportId,
    int Files,
    int Added,
    int Duplicates,
    int Unreadable,
    int TooRecentFiles,
    int NotAnalyzed,
    bool Limited);
