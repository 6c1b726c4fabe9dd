namespace SolraVio.Connector.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using SolraVio.Interface;

    using Xunit;

    using static SolraVio.Connector.Tests.Search;

    /// <summary>
    /// LastFmConnector's jobs through the stand-in.
    /// </summary>
    [Collection("Services")]
    public class LastFmConnectorTests
    {
        [Fact]
        public void FindTracksFindsNamesWithTheKeyword()
        {
            int total;
            // Matching is by substring, so 'light' finds 'Lights' and 'Lights' inside longer
            // names. The results are sorted because their order is not part of the check.
            List<Track> tracks = Tracks(Connector<LastFmConnector>("light"), out total);

            Assert.Equal(2, total);
            Assert.Equal(new[] { "Marla Quinn/Night Parade/Parade of Lights/264", "Nova Lights/Neon Harbor/Harbor Lights/245" }, tracks.Select(Describe).OrderBy(s => s));
        }

        [Fact]
        public void FindAlbumsFindsNamesWithTheKeyword()
        {
            int total;
            Album album = Entries<Album>(Connector<LastFmConnector>("road").FindAlbums, out total).Single();

            Assert.Equal(1, total);
            Assert.Equal("Copper Owls/Timber Road", album.RelatedArtist.ArtistName + "/" + album.AlbumName);
            // Mbid is compared with the catalogue's exact value, which shows the id field is
            // carried over into the Album.
            Assert.Equal("7e3c1b84-5f2a-4c6d-9e31-2b3c4d5e6f05", album.Mbid);
        }

        [Fact]
        public void FindArtistsFindsNamesWithTheKeyword()
        {
            int total;
            // Uppercase 'LIGHTS' still finds the artist, so matching ignores case. The PreviewUrl
            // checked is the extralarge image.
            Artist artist = Entries<Artist>(Connector<LastFmConnector>("LIGHTS").FindArtists, out total).Single();

            Assert.Equal(1, total);
            Assert.Equal("Nova Lights", artist.ArtistName);
            Assert.Equal("6f0a1c52-3d1e-4b7a-9c11-0a1b2c3d4e01", artist.Mbid);
            Assert.EndsWith("/extralarge/1001.png", artist.PreviewUrl);
        }

        [Fact]
        public void FindArtistAlbumsListsTheArtistsAlbums()
        {
            // FindArtistAlbums needs only a name here: a fresh Artist built from 'Nova Lights' is
            // enough, with no earlier search.
            List<Album> albums = Entries<Album>(r => Connector<LastFmConnector>("x").FindArtistAlbums(new Artist("Nova Lights"), r));

            Assert.Equal(new[] { "Nova Lights/Neon Harbor", "Nova Lights/Static Bloom" }, albums.Select(a => a.RelatedArtist.ArtistName + "/" + a.AlbumName));
            Assert.Equal("Timber & Tide", Entries<Album>(r => Connector<LastFmConnector>("x").FindArtistAlbums(new Artist("Salt & Cedar"), r)).Single().AlbumName);
        }

        [Fact]
        public void FindTracksInAlbumListsTheAlbumsTracks()
        {
            Album album = new Album { AlbumName = "Neon Harbor", RelatedArtist = new Artist("Nova Lights") };
            List<Track> tracks = Entries<Track>(r => Connector<LastFmConnector>("x").FindTracksInAlbum(album, r));

            Assert.Equal(new[] { "Nova Lights/Neon Harbor/Harbor Lights/245", "Nova Lights/Neon Harbor/Midnight Signal/198", "Nova Lights/Neon Harbor/Glass City/221" }, tracks.Select(Describe));
            // Besides listing tracks, FindTracksInAlbum writes PreviewUrl into the Album passed
            // in, which is why it is checked after the call.
            Assert.EndsWith("/extralarge/1002.png", album.PreviewUrl);
        }

        /// <summary>
        /// Three cases are covered: a one-track album, a name the catalogue lacks (an empty list
        /// rather than an exception), and names holding &amp;.
        /// </summary>
        [Fact]
        public void FindTracksInAlbumTakesAOneTrackAlbumAndFindsNothingForAnUnknownOne()
        {
            Album single = new Album { AlbumName = "Static Bloom", RelatedArtist = new Artist("Nova Lights") };
            Album unknown = new Album { AlbumName = "Nowhere", RelatedArtist = new Artist("Nova Lights") };
            Album ampersands = new Album { AlbumName = "Timber & Tide", RelatedArtist = new Artist("Salt & Cedar") };

            Assert.Equal("Nova Lights/Static Bloom/Bloom/312", Describe(Entries<Track>(r => Connector<LastFmConnector>("x").FindTracksInAlbum(single, r)).Single()));
            Assert.Empty(Entries<Track>(r => Connector<LastFmConnector>("x").FindTracksInAlbum(unknown, r)));
            Assert.Equal("Salt & Cedar/Timber & Tide/Salt & Sea/251", Describe(Entries<Track>(r => Connector<LastFmConnector>("x").FindTracksInAlbum(ampersands, r)).Single()));
        }

        [Fact]
        public void FindArtistTracksListsTheArtistsTracks()
        {
            Artist artist = new Artist("Copper Owls");
            List<Track> tracks = Entries<Track>(r => Connector<LastFmConnector>("x").FindArtistTracks(artist, r));

            Assert.Equal(new[] { "Copper Owls/Timber Road/Timber Road/187", "Copper Owls/Timber Road/River Stones/203", "Copper Owls/Timber Road/Lantern Song/176" }, tracks.Select(Describe));
            // Assert.Same requires each track's RelatedArtist to be the very Artist object passed
            // in.
            Assert.All(tracks, t => Assert.Same(artist, t.RelatedArtist));
            Assert.Equal("Salt & Sea", Entries<Track>(r => Connector<LastFmConnector>("x").FindArtistTracks(new Artist("Salt & Cedar"), r)).Single().TrackName);
        }

        [Fact]
        public void FindSimularTracksGivesTracksOfTheSameGenre()
        {
            List<Track> tracks = new List<Track>();
            Track track = new Track { TrackName = "Lantern Song", RelatedArtist = new Artist("Copper Owls") };
            // Asking for up to 5 tracks similar to 'Lantern Song' yields only the other two tracks
            // of its album, without the seed, unlike the iTunes test.
            Connector<LastFmConnector>("x").FindSimularTracks(track, 5, tracks.Add);

            Assert.Equal(new[] { "Copper Owls/Timber Road/Timber Road/187", "Copper Owls/Timber Road/River Stones/203" }, tracks.Select(Describe));

            tracks.Clear();
            // A limit of 1 cuts the result to one track, which here comes from another artist.
            Connector<LastFmConnector>("x").FindSimularTracks(new Track { TrackName = "Velvet & Chrome", RelatedArtist = new Artist("Marla Quinn") }, 1, tracks.Add);
            Assert.Equal("Nova Lights/Neon Harbor/Harbor Lights/245", Describe(tracks.Single()));
        }

        [Fact]
        public void GetArtistAdditionInfoFillsTheArtist()
        {
            Artist artist = new Artist("nova lights");
            // The lookup uses a lowercase name, and the fill replaces ArtistName with the
            // catalogue's casing. In the Url, the space is escaped as %20.
            Connector<LastFmConnector>("x").GetArtistAdditionInfo(artist);

            Assert.Equal("Nova Lights", artist.ArtistName);
            Assert.Equal("https://www.last.fm/music/Nova%20Lights", artist.Url);
            Assert.EndsWith("/extralarge/1001.png", artist.PreviewUrl);

            artist = new Artist("salt & cedar");
            Connector<LastFmConnector>("x").GetArtistAdditionInfo(artist);
            Assert.Equal("Salt & Cedar", artist.ArtistName);
        }

        [Fact]
        public void GetAlbumAdditionInfoFillsTheAlbumPassedIn()
        {
            Album album = new Album { AlbumName = "neon harbor", RelatedArtist = new Artist("Nova Lights") };
            // GetAlbumAdditionInfo changes the Album it is given: name casing, release date, Mbid
            // and the related artist's name.
            Connector<LastFmConnector>("x").GetAlbumAdditionInfo(album);

            Assert.Equal("Neon Harbor", album.AlbumName);
            Assert.Equal(new DateTime(2001, 4, 6), album.ReleaseDate);
            Assert.Equal("0c7e5a10-8b2f-4f6d-a1e3-5d6c7b8a9f02", album.Mbid);
            Assert.Equal("Nova Lights", album.RelatedArtist.ArtistName);

            // an album without a release date
            album = new Album { AlbumName = "timber & tide", RelatedArtist = new Artist("Salt & Cedar") };
            Connector<LastFmConnector>("x").GetAlbumAdditionInfo(album);
            Assert.Equal("Timber & Tide", album.AlbumName);
            // With no release date in the catalogue, ReleaseDate stays at default(DateTime).
            Assert.Equal(default(DateTime), album.ReleaseDate);
        }

        [Fact]
        public void EmptyApiKeyLeavesResultsEmpty()
        {
            // Environment variables are process-wide. The Services collection keeps tests in it
            // from running alongside this change, and the finally block restores 'test-key' even
            // when an assert fails.
            Environment.SetEnvironmentVariable("LASTFM_API_KEY", string.Empty);
            try
            {
                int total;
                Assert.Empty(Tracks(Connector<LastFmConnector>("light"), out total));
                // With no key, total comes back as -1 rather than a count.
                Assert.Equal(-1, total);
                Assert.Empty(Entries<Album>(Connector<LastFmConnector>("road").FindAlbums));
            }
            finally
            {
                Environment.SetEnvironmentVariable("LASTFM_API_KEY", "test-key");
            }
        }
    }
}
