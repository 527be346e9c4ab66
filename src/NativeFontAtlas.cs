/*
 * Describes a bitmap font read through Json.NET: atlas-wide metrics and an array of glyph records.
 * The texture and the code-to-glyph index are excluded from JSON and must be filled separately
 * before NativeBitmapText uses the atlas.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;

namespace OverlayHUD
{
    sealed class NativeGlyph
    {
        public int code { get; set; }
        public int x { get; set; }
        public int y { get; set; }
        public int width { get; set; }
        public int height { get; set; }
        public int left { get; set; }
        public int top { get; set; }
        public float advance { get; set; }
    }

    sealed class NativeFontAtlas
    {
        [JsonIgnore] internal Texture2D Texture;
        [JsonIgnore] internal Dictionary<int, NativeGlyph> Index;
        public float size { get; set; }
        public float lineTop { get; set; }
        public float lineBottom { get; set; }
        public NativeGlyph[] glyphs { get; set; }
    }
}
