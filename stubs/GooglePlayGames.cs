// Stand-in for the Google Play Games sign-in (not available here; this is not the real SDK): the
// player is never signed in.
namespace GooglePlayGames
{
    public class PlayGamesPlatform
    {
        public static PlayGamesPlatform Instance { get; } = new PlayGamesPlatform();
        public bool IsAuthenticated() { return false; }
    }
}
