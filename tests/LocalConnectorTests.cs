/*
 * Builds a new library database in the temp folder for each test from the seven rows in Files,
 * then drives LocalConnector through the Search helpers and checks totals and entries against that
 * data. Keyword searches with FindTracks, FindAlbums and FindArtists are expected to merge files
 * of the same track and to return each album or artist only once. The artist and album listings
 * are expected to return every file. Repeated calls on one connector are expected to step through
 * the results one page of the limit at a time.
 */
namespace SolraVio.Connector.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Data.Common;
    using System.IO;
    using System.Linq;

    using SolraVio.Interface;
    using SolraVio.LocalMusicStorage;
    using SolraVio.Tools;

    using Xunit;

    using static SolraVio.Connector.Tests.Search;

    /// <summary>
    /// LocalConnector's jobs on a temporary library file.
    /// </summary>
    public class LocalConnectorTests : IDisposable
    {
        /// <summary>
        /// The library: path, artist, album, title, duration in seconds, bitrate.
        /// </summary>
        private static readonly object[][] Files =
        {
            new object[] { "/music/nova/harbor.mp3", "Nova Lights", "Neon Harbor", "Harbor Lights", 245, 320 },
            new object[] { "/music/nova/harbor-copy.mp3", "Nova Lights", "Neon Harbor", "Harbor Lights", 245, 128 },
            new object[] { "/music/nova/harbor-live.mp3", "Nova Lights", "Neon Harbor", "Harbor Lights", 301, 192 },
            new object[] { "/music/nova/midnight.mp3", "Nova Lights", "Neon Harbor", "Midnight Signal", 198, 320 },
            new object[] { "/music/nova/bloom.mp3", "Nova Lights", "Static Bloom", "Bloom", 312, 320 },
            new object[] { "/music/owls/timber.mp3", "Copper Owls", "Timber Road", "Timber Road", 187, 256 },
            new object[] { "/music/owls/river.mp3", "Copper Owls", "Timber Road", "River Stones", 203, 256 },
        };

        /// <summary>
        /// xUnit creates a new instance for each test, so each test writes its own uniquely named
        /// database and fills it before the test body runs.
        /// </summary>
        public LocalConnectorTests()
        {
            // DatabasePath is static, so it must be set before Create, and it must still point at
            // this test's file when Dispose runs.
            LocalMusicStorageDB.DatabasePath = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");
            using (LocalMusicStorageDB storage = LocalMusicStorageDB.Create())
            {
                foreach (object[] file in Files)
                {
                    // A new command for each row keeps the parameter list at exactly the nine
                    // values that the nine placeholders expect.
                    using (DbCommand command = storage.Connection.CreateCommand())
                    {
                        command.CommandText = "INSERT INTO files (path, ar, al, t, artist, album, title, duration, bitrate) VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?)";
                        // The first four values fill path, ar, al and t as written, and artist,
                        // album and title get lowercased copies of the row's artist, album and
                        // title, so "Nova Lights" is stored both as written and as "nova lights".
                        foreach (object value in file.Take(4).Concat(file.Skip(1).Take(3).Select(s => ((string)s).ToLowerInvariant())))
                        {
                            command.AddParameter(value);
                        }
                        // Duration is stored as ticks, so 245 seconds becomes 245 × 10,000,000 =
                        // 2,450,000,000.
                        command.AddParameter(TimeSpan.FromSeconds((int)file[4]).Ticks);
                        // Bitrate is stored as given, and the duplicate test relies on it: the two
                        // 245-second Harbor Lights files differ only in path and bitrate (320
                        // against 128).
                        command.AddParameter(file[5]);
                        command.ExecuteNonQuery();
                    }
                }
            }
        }

        /// <summary>
        /// Removes the database file of the test that has just finished.
        /// </summary>
        public void Dispose()
        {
            File.Delete(LocalMusicStorageDB.DatabasePath);
        }

        [Fact]
        public void FindTracksFindsTheArtistsTracks()
        {
            int total;
            // FindTracks reports its total through a callback, and only the two Copper Owls files
            // match.
            List<Track> tracks = Tracks(Connector<LocalConnector>("Copper Owls"), out total);

            Assert.Equal(2, total);
            // Results are sorted before the comparison, so the order in which the connector
            // returns them does not matter.
            Assert.Equal(new[] { "Copper Owls/Timber Road/River Stones/203", "Copper Owls/Timber Road/Timber Road/187" }, tracks.Select(Describe).OrderBy(s => s));
            Assert.Contains(tracks, t => t.Url == "/music/owls/river.mp3");
        }

        [Fact]
        public void FindAlbumsFindsEachAlbumOnce()
        {
            int total;
            // "timber" matches both the album Timber Road and the track title Timber Road, yet the
            // album is returned once.
            List<Album> albums = Entries<Album>(Connector<LocalConnector>("timber").FindAlbums, out total);

            Assert.Equal(1, total);
            Assert.Equal("Copper Owls/Timber Road", albums.Single().RelatedArtist.ArtistName + "/" + albums.Single().AlbumName);
        }

        [Fact]
        public void FindArtistsFindsEachArtistOnce()
        {
            int total;
            List<Artist> artists = Entries<Artist>(Connector<LocalConnector>("nova").FindArtists, out total);

            Assert.Equal(1, total);
            Assert.Equal("Nova Lights", artists.Single().ArtistName);
        }

        [Fact]
        public void FindArtistAlbumsListsTheArtistsAlbums()
        {
            int total;
            // "x" matches nothing in the library, so finding two albums shows that
            // FindArtistAlbums lists by the given artist and ignores the keyword.
            List<Album> albums = Entries<Album>(r => Connector<LocalConnector>("x").FindArtistAlbums(new Artist("Nova Lights"), r), out total);

            Assert.Equal(2, total);
            Assert.Equal(new[] { "Neon Harbor", "Static Bloom" }, albums.Select(a => a.AlbumName).OrderBy(s => s));
            Assert.All(albums, a => Assert.Equal("Nova Lights", a.RelatedArtist.ArtistName));
        }

        [Fact]
        public void FindTracksInAlbumListsEveryFileOfTheAlbum()
        {
            Album album = new Album { AlbumName = "Neon Harbor", RelatedArtist = new Artist("Nova Lights") };
            int total;
            // All four files are listed, including harbor.mp3 and harbor-copy.mp3 with the same
            // title and duration, so this listing does not merge duplicates.
            List<Track> tracks = Entries<Track>(r => Connector<LocalConnector>("x").FindTracksInAlbum(album, r), out total);

            Assert.Equal(4, total);
            Assert.Equal(new[] { "Harbor Lights/245", "Harbor Lights/245", "Harbor Lights/301", "Midnight Signal/198" }, tracks.Select(t => t.TrackName + "/" + t.Duration).OrderBy(s => s));
        }

        [Fact]
        public void FindArtistTracksListsTheArtistsFiles()
        {
            int total;
            List<Track> tracks = Entries<Track>(r => Connector<LocalConnector>("x").FindArtistTracks(new Artist("Copper Owls"), r), out total);

            Assert.Equal(2, total);
            Assert.Equal(new[] { "Copper Owls/Timber Road/River Stones/203", "Copper Owls/Timber Road/Timber Road/187" }, tracks.Select(Describe).OrderBy(s => s));
        }

        [Fact]
        public void ResultsComePageByPageOfLimit()
        {
            // Five files match "nova", and the limit of 3 forces two pages.
            LocalConnector connector = Connector<LocalConnector>("nova", 3);
            int total;
            List<Track> first = Tracks(connector, out total);
            List<Track> second = Tracks(connector, out total);

            // The total is 4, not 5, because harbor-copy.mp3 is merged into harbor.mp3.
            Assert.Equal(4, total);
            Assert.Equal(3, first.Count);
            Assert.Single(second);
            Assert.Equal(4, first.Concat(second).Select(Describe).Distinct().Count());
            // The third call returns 3 again, so after the last page the connector starts over
            // from the first.
            Assert.Equal(3, Tracks(connector, out total).Count);

            // With a limit of 1, the two calls must return the artist's two albums in turn.
            connector = Connector<LocalConnector>("x", 1);
            List<Album> page1 = Entries<Album>(r => connector.FindArtistAlbums(new Artist("Nova Lights"), r), out total);
            List<Album> page2 = Entries<Album>(r => connector.FindArtistAlbums(new Artist("Nova Lights"), r), out total);

            Assert.Equal(2, total);
            Assert.NotEqual(page1.Single().AlbumName, page2.Single().AlbumName);
        }

        [Fact]
        public void NearDuplicateTrackIsKeptOnceWithItsBestFile()
        {
            int total;
            List<Track> tracks = Tracks(Connector<LocalConnector>("harbor lights"), out total);

            // Three files are titled Harbor Lights, but the two with 245 seconds count as one
            // track, so the total is 2.
            Assert.Equal(2, total);
            Assert.Equal(new[] { 245, 301 }, tracks.Select(t => t.Duration).OrderBy(d => d));
            // Of the two 245-second files, the 320-bitrate file is kept rather than the
            // 128-bitrate copy.
            Assert.Equal("/music/nova/harbor.mp3", tracks.Single(t => t.Duration == 245).Url);
        }

        [Fact]
        public void UnrelatedKeywordFindsNothing()
        {
            int total;
            Assert.Empty(Tracks(Connector<LocalConnector>("xyzzy"), out total));
            Assert.Equal(0, total);
            Assert.Empty(Entries<Album>(Connector<LocalConnector>("xyzzy").FindAlbums, out total));
            Assert.Empty(Entries<Artist>(Connector<LocalConnector>("xyzzy").FindArtists, out total));
        }

        [Fact]
        public void NullKeywordDoesNotThrow()
        {
            int total;
            Tracks(Connector<LocalConnector>(null), out total);
            // With no keyword, everything is found: 7 files minus the merged copy is 6 tracks,
            // with 3 albums and 2 artists.
            Assert.Equal(6, total);
            Entries<Album>(Connector<LocalConnector>(null).FindAlbums, out total);
            Assert.Equal(3, total);
            Entries<Artist>(Connector<LocalConnector>(null).FindArtists, out total);
            Assert.Equal(2, total);
        }
    }
}
