namespace SolraVio.Connector.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using SolraVio.Interface;

    using Xunit;

    using static SolraVio.Connector.Tests.Search;

    /// <summary>
    /// ITunesConnector's jobs through the stand-in.
    /// </summary>
    [Collection("Services")]
    public class ITunesConnectorTests
    {
        [Fact]
        public void FindTracksMatchesTrackAlbumAndArtistNames()
        {
            int total;
            // One keyword reaches tracks whose track, album or artist name matches. 'copper owls'
            // appears only as an artist name, yet all three of that artist's tracks come back, and
            // total counts them.
            List<Track> tracks = Tracks(Connector<ITunesConnector>("copper owls"), out total);

            Assert.Equal(3, total);
            Assert.Equal(new[] { "Copper Owls/Timber Road/Timber Road/187", "Copper Owls/Timber Road/River Stones/203", "Copper Owls/Timber Road/Lantern Song/176" }, tracks.Select(Describe));

            tracks = Tracks(Connector<ITunesConnector>("timber & tide"), out total);
            Assert.Equal(1, total);
            Assert.Equal("Salt & Cedar/Timber & Tide/Salt & Sea/251", Describe(tracks.Single()));
        }

        [Fact]
        public void FindAlbumsMatchesAlbumAndArtistNames()
        {
            // Artist-name matches count for albums too, so both of the artist's albums come back,
            // in catalogue order.
            List<Album> albums = Entries<Album>(Connector<ITunesConnector>("nova lights").FindAlbums);

            Assert.Equal(new[] { "Nova Lights/Neon Harbor", "Nova Lights/Static Bloom" }, albums.Select(a => a.RelatedArtist.ArtistName + "/" + a.AlbumName));
            Assert.Equal("Timber & Tide", Entries<Album>(Connector<ITunesConnector>("timber & tide").FindAlbums).Single().AlbumName);
        }

        [Fact]
        public void FindArtistsMatchesArtistNames()
        {
            // Matching ignores case. 'QUINN' also hits the second word of the artist name, not
            // only its start.
            Artist artist = Entries<Artist>(Connector<ITunesConnector>("QUINN").FindArtists).Single();

            Assert.Equal("Marla Quinn", artist.ArtistName);
            // The expected url is built from the artist's Id, so both values must come from the
            // same answer.
            Assert.Equal("http://itunes.apple.com/artist/id" + artist.Id, artist.Url);
        }

        [Fact]
        public void FindArtistAlbumsListsTheAlbumsOfAFoundArtist()
        {
            ITunesConnector connector = Connector<ITunesConnector>("nova");
            Artist artist = Entries<Artist>(connector.FindArtists).Single();
            // FindArtistAlbums takes an artist found by an earlier search, which is why the test
            // runs FindArtists first. Every album returned must carry that artist's Id.
            List<Album> albums = Entries<Album>(r => connector.FindArtistAlbums(artist, r));

            Assert.Equal(new[] { "Neon Harbor", "Static Bloom" }, albums.Select(a => a.AlbumName));
            Assert.All(albums, a => Assert.Equal(artist.Id, a.RelatedArtist.Id));
        }

        [Fact]
        public void FindTracksInAlbumListsTheTracksOfAFoundAlbum()
        {
            ITunesConnector connector = Connector<ITunesConnector>("static bloom");
            // The album passed on is the one FindAlbums found, not one built by hand as in the
            // Last.fm tests.
            Album album = Entries<Album>(connector.FindAlbums).Single();

            Assert.Equal("Nova Lights/Static Bloom/Bloom/312", Describe(Entries<Track>(r => connector.FindTracksInAlbum(album, r)).Single()));
        }

        [Fact]
        public void FindSimularTracksGivesTracksOfTheSameGenre()
        {
            int total;
            ITunesConnector connector = Connector<ITunesConnector>("harbor lights");
            Track track = Tracks(connector, out total).Single();
            List<Track> similar = new List<Track>();
            // Asking for 2 similar tracks yields exactly two. Here both come from the seed track's
            // album, and the seed itself is not among them.
            connector.FindSimularTracks(track, 2, similar.Add);

            Assert.Equal(new[] { "Nova Lights/Neon Harbor/Midnight Signal/198", "Nova Lights/Neon Harbor/Glass City/221" }, similar.Select(Describe));
        }

        [Fact]
        public void FindSimularTracksStopsWhenSimilarTracksRunOut()
        {
            int total;
            ITunesConnector connector = Connector<ITunesConnector>("lantern");
            Track track = Tracks(connector, out total).Single();
            List<Track> similar = new List<Track>();
            // Asking for 10 when only three exist stops at three. The names are sorted because
            // their order is not fixed, and the seed 'Lantern Song' is one of them.
            connector.FindSimularTracks(track, 10, similar.Add);

            Assert.Equal(new[] { "Lantern Song", "River Stones", "Timber Road" }, similar.Select(t => t.TrackName).OrderBy(s => s));

            // a track without similar tracks has no "Listeners Also Bought" part on its page
            connector.FindSimularTracks(Tracks(Connector<ITunesConnector>("salt & sea"), out total).Single(), 10, similar.Add);
            // The count is still three because the second call, for a track with no similar
            // tracks, added nothing to the same list.
            Assert.Equal(3, similar.Count);
        }

        [Fact]
        public void PagesGoOnWhereTheLastEndedAndTheLastMayBeShort()
        {
            int total;
            // With a page of 3, the first call takes three of the four matching tracks. The second
            // call on the same connector takes the remaining one, so the connector keeps its place
            // between calls.
            ITunesConnector connector = Connector<ITunesConnector>("nova lights", 3);
            List<Track> first = Tracks(connector, out total);
            List<Track> last = Tracks(connector, out total);

            Assert.Equal(new[] { "Harbor Lights", "Midnight Signal", "Glass City" }, first.Select(t => t.TrackName));
            Assert.Equal("Bloom", last.Single().TrackName);

            // With a page of 1, 'o' matches two artists, one per call, and the third call finds
            // none left.
            connector = Connector<ITunesConnector>("o", 1);
            Assert.Equal("Nova Lights", Entries<Artist>(connector.FindArtists).Single().ArtistName);
            Assert.Equal("Copper Owls", Entries<Artist>(connector.FindArtists).Single().ArtistName);
            Assert.Empty(Entries<Artist>(connector.FindArtists));
            // Two albums under a page of 3 come back together as one short page.
            Assert.Equal(new[] { "Neon Harbor", "Static Bloom" }, Entries<Album>(Connector<ITunesConnector>("nova", 3).FindAlbums).Select(a => a.AlbumName));
        }
    }
}
