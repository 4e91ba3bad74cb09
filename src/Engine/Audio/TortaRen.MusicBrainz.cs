using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace TortaRen.Engine.Audio
{
    /// <summary>
    /// Names an audio CD from the MusicBrainz database: the disc id comes from the table of
    /// contents, the service's address from the "MusicBrainz" app setting.
    /// </summary>
    internal static class MusicBrainz
    {
        /// <summary>Fills in artist, album, year and track titles; false on a miss or any error.</summary>
        public static bool Lookup(CdInfo cd)
        {
            try
            {
                var audio = cd.Tracks.Where(t => t.IsAudio).ToList();
                if (audio.Count == 0) return false;
                // trailing data tracks are left out; the lead-out is then the end of the last audio track
                var last = audio[audio.Count - 1];
                var offsets = cd.Tracks.Where(t => t.Number <= last.Number).Select(t => t.Start + 150).ToList();
                string id = DiscId(cd.Tracks[0].Number, last.Number, last.Start + last.Sectors + 150, offsets);

                string site = ConfigurationManager.AppSettings["MusicBrainz"] ?? "https://musicbrainz.org";
                var req = (HttpWebRequest)WebRequest.Create(site.TrimEnd('/') + "/ws/2/discid/" + id + "?inc=artist-credits+recordings&fmt=json");
                req.UserAgent = "TortaRen/1.0";
                req.Accept = "application/json";
                req.Timeout = req.ReadWriteTimeout = 8000;
                string json;
                using (var resp = req.GetResponse())
                using (var r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    json = r.ReadToEnd();

                var root = new JavaScriptSerializer().DeserializeObject(json) as Dictionary<string, object>;
                var releases = root != null && root.ContainsKey("releases") ? root["releases"] as object[] : null;
                if (releases == null || releases.Length == 0) return false;
                var release = (Dictionary<string, object>)releases[0];
                // of a set of discs, the medium that holds this one
                var media = ((object[])release["media"]).Cast<Dictionary<string, object>>().ToList();
                var medium = media.FirstOrDefault(m => m.ContainsKey("discs") && ((object[])m["discs"])
                    .Cast<Dictionary<string, object>>().Any(d => (string)d["id"] == id)) ?? media[0];

                cd.Album = (string)release["title"];
                cd.Artist = string.Concat(((object[])release["artist-credit"]).Cast<Dictionary<string, object>>()
                    .Select(c => (string)c["name"] + (c.ContainsKey("joinphrase") ? (string)c["joinphrase"] : "")));
                var date = release.ContainsKey("date") ? release["date"] as string : null;
                if (!string.IsNullOrEmpty(date) && date.Length >= 4) cd.Year = date.Substring(0, 4);
                var tracks = (object[])medium["tracks"];
                for (int i = 0; i < tracks.Length && i < audio.Count; i++)
                    audio[i].Title = (string)((Dictionary<string, object>)tracks[i])["title"];
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// The MusicBrainz disc id: SHA-1 over the hex text of the first and last track numbers,
        /// the lead-out and 99 track offsets (sectors counted with the 150-sector lead-in, absent
        /// tracks 0), in base64 with '.', '_' and '-' for '+', '/' and '='.
        /// </summary>
        internal static string DiscId(int first, int last, int leadOut, IList<int> offsets)
        {
            var sb = new StringBuilder();
            sb.Append(first.ToString("X2")).Append(last.ToString("X2")).Append(leadOut.ToString("X8"));
            for (int i = 0; i < 99; i++) sb.Append((i < offsets.Count ? offsets[i] : 0).ToString("X8"));
            using (var sha = SHA1.Create())
                return Convert.ToBase64String(sha.ComputeHash(Encoding.ASCII.GetBytes(sb.ToString())))
                    .Replace('+', '.').Replace('/', '_').Replace('=', '-');
        }
    }
}
