using System;
using System.Collections.Generic;

namespace Drasania.Net
{
    /// <summary>
    /// The best score on a board among all players (the top of its world leaderboard), null if nobody has one.
    /// </summary>
    public class BestScoreGlobal
    {
        public string boardId { get; private set; }
        public Highscore highscore { get; private set; }

        public static void GetBestScoreGlobal(Client client, string boardId, Action<BestScoreGlobal> onSuccess, Action<ResponseStatus, string> onFailed)
        {
            client.GetLeaderboard(boardId, (Leaderboard leaderboard) => {
                IList<Highscore> sorted = leaderboard.GetSortedList();
                onSuccess(new BestScoreGlobal { boardId = boardId, highscore = sorted.Count > 0 ? sorted[0] : null });
            }, (status, errorMessage) => {
                if (onFailed != null)
                {
                    onFailed(status, errorMessage);
                }
            });
        }
    }
}
