/*
 * Pairs each merge side's start and end indexes with that side's lines. The three line arrays
 * start empty rather than null, while Resolution alone may be null.
 */
using System;

namespace NeuroGit.Views
{
    /// <summary>How a chunk of the three-way view came out: unchanged, changed on one side, changed alike on both, or in conflict.</summary>
    public enum ChunkType { Same, OursOnly, TheirsOnly, BothChanged, Conflict }

    public class MergeChunk
    {
        public ChunkType Type { get; set; }
        public int BaseStart  { get; set; }
        public int BaseEnd    { get; set; }
        public int OursStart  { get; set; }
        public int OursEnd    { get; set; }
        public int TheirsStart { get; set; }
        public int TheirsEnd  { get; set; }
        /// <summary>
        /// Defaulting to Array.Empty keeps Length and foreach usable on a fresh chunk without null
        /// checks.
        /// </summary>
        public string[] BaseLines   { get; set; } = Array.Empty<string>();
        public string[] OursLines   { get; set; } = Array.Empty<string>();
        public string[] TheirsLines { get; set; } = Array.Empty<string>();
        public string[]? Resolution { get; set; }
    }
}
