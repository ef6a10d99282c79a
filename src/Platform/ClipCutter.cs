/*
 * Exports a clip by joining millisecond ranges taken from segment files in one folder. Each part
 * becomes a trimmed MediaClip in a MediaComposition, which is rendered with precise trimming. Cut
 * blocks on CutAsync for synchronous callers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Windows.Media.Editing;
using Windows.Media.Transcoding;
using Windows.Storage;
using RenneLix.Clips;

namespace RenneLix.Platform {
    // Clip export: a concatenation of plain-file time ranges of the current segments, cut by Windows'
    // own pipeline (MediaComposition, precise trimming).
    public static class ClipCutter {
        public static bool Cut(string segmentsDir, IReadOnlyList<ClipPlan.Part> parts, string outFile) => CutAsync(segmentsDir, parts, outFile).GetAwaiter().GetResult();

        public static async Task<bool> CutAsync(string segmentsDir, IReadOnlyList<ClipPlan.Part> parts, string outFile) {
            // An empty plan produces no file.
            if (parts.Count == 0) return false;
            var comp = new MediaComposition();
            foreach (ClipPlan.Part part in parts) {
                string path = Path.Combine(segmentsDir, part.Name);
                // One missing segment aborts the whole export.
                if (!File.Exists(path)) return false;
                StorageFile file = await StorageFile.GetFileFromPathAsync(path);
                MediaClip clip = await MediaClip.CreateFromFileAsync(file);
                TimeSpan total = clip.OriginalDuration;
                TimeSpan begin = TimeSpan.FromMilliseconds(Math.Max(0, part.StartOffsetMs));
                // For example, a 10 s segment with start 8000 and end 14000 gives begin 8 s and
                // finish 14 s. The finish is clamped to 10 s below, so the clip keeps the last 2
                // s.
                TimeSpan finish = TimeSpan.FromMilliseconds(Math.Max(part.StartOffsetMs, part.EndOffsetMs));
                if (begin >= total) continue;                                        // entirely outside this segment
                if (finish > total) finish = total;
                clip.TrimTimeFromStart = begin;
                // The trim is measured from the end, so it is the remainder after finish.
                clip.TrimTimeFromEnd = total - finish;
                comp.Clips.Add(clip);
            }
            // If every part fell outside its segment, there is nothing to render.
            if (comp.Clips.Count == 0) return false;
            StorageFolder folder = await StorageFolder.GetFolderFromPathAsync(Path.GetDirectoryName(outFile)!);
            // Any earlier file at this path is replaced.
            StorageFile? dest = await folder.CreateFileAsync(Path.GetFileName(outFile), CreationCollisionOption.ReplaceExisting);
            TranscodeFailureReason result = await comp.RenderToFileAsync(dest, MediaTrimmingPreference.Precise);
            // Success also needs a non-empty output file.
            return result == TranscodeFailureReason.None && new FileInfo(outFile).Length > 0;
        }
    }
}
