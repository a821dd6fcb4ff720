using System.Text;
using MelnoVel.Account;
using Xunit;

namespace MelnoVel.Tests;

public class CoachSpeechJobTests
{
    // Métier 12 : la réponse du coach arrive par morceaux ; SpokenTurnAsync met en file chaque phrase finie,
    // puis la queue, et la voix lit chacune après ForSpeech. « Lire » la réponse entière (SplitSentences) donne les mêmes phrases.
    [Fact]
    public void StreamedAnswerIsCutIntoSpeakableSentences()
    {
        const string answer = "Payez avec A♠ : 62% d'équité pour 3.5 BB à payer. Oui. Le pot vous donne 3 contre 1 !\nRelancez ensuite au turn…  Puis misez";
        var pending = new StringBuilder();
        var spoken = new List<string>();
        foreach (var chunk in answer.Chunk(4).Select(c => new string(c)))
        {
            pending.Append(chunk);
            spoken.AddRange(SpeechText.TakeSentences(pending));
        }
        if (pending.ToString().Trim() is { Length: > 0 } rest) spoken.Add(rest);

        // Le point de « 3.5 » ne coupe pas ; « Oui. », trop court, reste joint à la phrase suivante ; 25 caractères suffisent.
        Assert.Equal(["Payez avec A♠ : 62% d'équité pour 3.5 BB à payer.", "Oui. Le pot vous donne 3 contre 1 !",
            "Relancez ensuite au turn…", "Puis misez"], spoken);
        Assert.Equal(spoken, SpeechText.SplitSentences(answer));
        Assert.Equal("Payez avec A pique : 62 pour cent d'équité pour 3.5 grosses blindes à payer.", SpeechText.ForSpeech(spoken[0]));
    }
}
