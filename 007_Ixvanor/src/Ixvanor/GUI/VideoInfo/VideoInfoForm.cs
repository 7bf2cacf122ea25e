/*
 * Builds a window that lists facts about the open media as two-column rows. The rows are filled
 * once, in the constructor, from an IPlayerControl. AddInfo reads the player's state, media type,
 * video info and active tracks, and passes each name and value pair to Add, which turns the value
 * into text. GUIDs go through GuidName, so types built from a FourCC show their four characters
 * beside the braced GUID. Nothing in the form fills the list again after construction.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using DirectShowLib;

namespace Ixvanor.GUI.VideoInfo
{
    /// <summary>
    /// The Video Information window (View > Video Information). It lists what the player knows of
    /// the open media, read from the IPlayerControl when the window is made.
    /// </summary>
    public class VideoInfoForm : Form
    {
        // Subtypes and major types made from a FourCC share the last 12 bytes of this GUID.
        private static readonly Guid s_FourCcBase = new Guid("00000000-0000-0010-8000-00AA00389B71");

        /// <summary>
        /// Two columns: the property name and its value as text.
        /// </summary>
        private readonly ListView m_List;

        public VideoInfoForm(IPlayerControl playerControl)
        {
            m_List = new ListView
            {
                Dock = DockStyle.Fill,
                FullRowSelect = true,
                HeaderStyle = ColumnHeaderStyle.Nonclickable,
                View = View.Details
            };
            m_List.Columns.Add("Property", 160);
            m_List.Columns.Add("Value", 300);
            // Runs once the list and its columns exist, which is all AddInfo needs, so the rest of
            // the form setup can follow it.
            AddInfo(playerControl);
            var close = new Button
            {
                DialogResult = DialogResult.Cancel,
                Dock = DockStyle.Bottom,
                Text = "Close"
            };

            // Escape clicks this button, and its Cancel DialogResult closes the form when it is
            // shown as a dialog.
            CancelButton = close;

            ClientSize = new Size(480, 480);
            // The list is added before the button, so docking places the bottom-docked button
            // first and the filled list takes the remaining space.
            Controls.Add(m_List);
            Controls.Add(close);
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = "Video Information";
        }

        private void AddInfo(IPlayerControl player)
        {
            // A null player or a Closed state produces this single row and nothing else.
            if (player == null || player.PlayerState == PlayerState.Closed)
            {
                Add("Media", "No media is open.");
                return;
            }

            Add("File", player.MediaFilePath);
            Add("State", player.PlayerState);
            // MediaDuration is in microseconds.
            Add("Duration", TimeSpan.FromTicks(player.MediaDuration*10));

            var mediaType = player.VideoMediaType;
            // With no media type, its three rows are left out.
            if (mediaType != null)
            {
                Add("Major type", GuidName(mediaType.majorType));
                Add("Subtype", GuidName(mediaType.subType));
                Add("Format type", GuidName(mediaType.formatType));
            }

            var info = player.VideoInfo;
            if (info != null)
            {
                if (info.BmiHeader != null)
                {
                    Add("Frame size", string.Format("{0} x {1}", info.BmiHeader.Width, info.BmiHeader.Height));
                }
                Add("Source rectangle", info.SrcRect);
                Add("Target rectangle", info.TargetRect);
                Add("Picture aspect ratio", string.Format("{0}:{1}", info.PictAspectRatioX, info.PictAspectRatioY));
                // AvgTimePerFrame is in microseconds (as VideoPlayer.Fps reads it).
                Add("Frame rate", info.AvgTimePerFrame < 0.01 ? "unknown" : string.Format("{0:F3} fps", 1000000.0/info.AvgTimePerFrame));
                Add("Bit rate", info.BitRate);
                Add("Bit error rate", info.BitErrorRate);
                Add("Interlace flags", info.InterlaceFlags);
                Add("Copy protection", info.CopyProtectFlags);

                // The extended-format rows appear only when the info carries one.
                var format = info.DxvaExtendedFormat;
                if (format != null)
                {
                    Add("Sample format", format.SampleFormat);
                    Add("Chroma subsampling", format.VideoChromaSubsampling);
                    Add("Nominal range", format.NominalRange);
                    Add("Transfer matrix", format.VideoTransferMatrix);
                    Add("Lighting", format.VideoLighting);
                    Add("Primaries", format.VideoPrimaries);
                    Add("Transfer function", format.VideoTransferFunction);
                }
            }

            Add("Video track", TrackName(player.ActiveVideoTrack));
            Add("Audio track", TrackName(player.ActiveAudioTrack));
            Add("Subtitle track", TrackName(player.ActiveSubtitleTrack));
        }

        private void Add(string name, object value)
        {
            // Convert.ToString turns a null value into an empty string, so missing values show as
            // blank cells; enums show their names.
            m_List.Items.Add(new ListViewItem(new[] {name, Convert.ToString(value)}));
        }

        private static string TrackName(MediaTrack track)
        {
            // A null track is shown as "none".
            return track == null ? "none" : track.Description;
        }

        /// <summary>
        /// A GUID made from a FourCC is shown with its four characters, e.g. "NV12 {3231564e-...}".
        /// </summary>
        private static string GuidName(Guid guid)
        {
            // ToByteArray stores the first GUID field little-endian in bytes 0 to 3, so bytes 4 to
            // 15 are the part shared with the base GUID.
            var bytes = guid.ToByteArray();
            var baseBytes = s_FourCcBase.ToByteArray();
            for (var i = 4; i < 16; i++)
            {
                // Any mismatch means the GUID is not FourCC-based, and it is shown alone in
                // braces.
                if (bytes[i] != baseBytes[i])
                    return guid.ToString("B");
            }
            var fourCc = new char[4];
            for (var i = 0; i < 4; i++)
            {
                // Each byte becomes one character in memory order; because the first field is
                // stored little-endian, the characters come out in the order the FourCC is
                // written.
                fourCc[i] = (char) bytes[i];
            }
            return string.Format("{0} {1}", new string(fourCc), guid.ToString("B"));
        }
    }
}
