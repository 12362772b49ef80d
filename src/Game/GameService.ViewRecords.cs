namespace Brinobex.Game
{
    public partial class GameService
    {
        // One place as the mover sees it — yours (Strada), a district (The Eugene), or a named spot (Tivoli Square).
        public record PlaceView(Place Place, bool Here, bool Home, List<(string Name, string Picture, string Bio)> People);
        // One map and its districts — its own spot, then the districts within it. Cost is the charge to get here (given the mover's location).
        public record MapView(MapArea Map, int? Cost, List<PlaceView> Places);

        // Everything the mover needs to see where they are, where they live, and where they can go — its own districts, then each other map and its districts.
        public record WhereView(Place Here, MapArea HereMap, Place Home, List<MapView> Maps, int ActionsLeft, bool CanMove);

        // Where a measured number sits between the weakest the world teaches (Low) and the strongest (High).
        public record ProgressReading(int Low, int High, string Label, string Phrase, int Bands);

        // What the master says when a newcomer presses to join the caravan — whether he has their full account, or sends them back for more.
        public record JoinAnswer(string Name, bool Accepted, string Reply, NpcUser? Joined);
        // How a thing the master carried is taken down a peg — just what is lost in the saying.
        internal partial record Sizing(double Odds, string Words);
    }
}
