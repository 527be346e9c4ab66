/*
 * Draws a string as one textured quad per character, taking glyph rectangles and metrics from a
 * font atlas, and uses the '?' glyph for any character the atlas lacks. Setting Value marks the
 * mesh dirty only when the text actually changes. OnPopulateMesh then rebuilds the mesh by laying
 * glyphs left to right from a baseline that is centred vertically in the rect, shrinking the text
 * if it is wider than the rect. Atlas, with its Texture and Index filled, must be assigned before
 * any text is drawn.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace OverlayHUD
{
    public sealed class NativeBitmapText : MaskableGraphic
    {
        string value = "";
        internal string Value
        {
            get { return value; }
            set
            {
                if (this.value == value) return;
                this.value = value;
                SetVerticesDirty();
            }
        }
        internal NativeFontAtlas Atlas;
        internal float Size;
        internal bool Centered;

        public override Texture mainTexture { get { return Atlas?.Texture; } }

        /// <summary>
        /// Sums glyph advances in atlas units, then scales them by Size over the atlas's own size.
        /// For example, advances totalling 200 at atlas size 40 and Size 20 give 100. A character
        /// that is missing when the atlas also has no '?' entry throws.
        /// </summary>
        internal float Measure(string text)
        {
            float width = 0f;
            foreach (char ch in text)
                width += (Atlas.Index.TryGetValue(ch, out NativeGlyph g) ? g : Atlas.Index['?']).advance;
            return width * Size / Atlas.size;
        }

        protected override void OnPopulateMesh(VertexHelper mesh)
        {
            mesh.Clear();
            if (Atlas == null) return;
            float scale = Size / Atlas.size;
            // Dividing by scale turns the measured width back into atlas units, so width * scale
            // below is the drawn width.
            float width = Measure(value) / scale;
            // Only shrinks, never enlarges: text 300 atlas units wide at scale 0.5 in a 120-wide
            // rect drops scale to 0.4. Empty text keeps the requested scale.
            if (width > 0) scale = Mathf.Min(scale, rectTransform.rect.width / width);
            var rect = rectTransform.rect;
            float x = rect.xMin + (Centered ? (rect.width - width * scale) / 2f : 0f);
            float baseline = NativeHudLayout.TextBaseline(rect.center.y, Atlas.lineTop, Atlas.lineBottom, scale);
            foreach (char ch in value)
            {
                if (!Atlas.Index.TryGetValue(ch, out NativeGlyph glyph)) glyph = Atlas.Index['?'];
                float left = x + glyph.left * scale;
                float top = baseline - glyph.top * scale;
                float right = left + glyph.width * scale;
                float bottom = top - glyph.height * scale;
                // Glyph rows are counted down from the top of the texture, so V is flipped as 1
                // minus the fraction.
                float u0 = glyph.x / (float)Atlas.Texture.width;
                float v0 = 1f - glyph.y / (float)Atlas.Texture.height;
                float u1 = (glyph.x + glyph.width) / (float)Atlas.Texture.width;
                float v1 = 1f - (glyph.y + glyph.height) / (float)Atlas.Texture.height;
                // Vertices go bottom-left, top-left, top-right, bottom-right, and the two
                // triangles index them from basis so that each quad stands alone.
                int basis = mesh.currentVertCount;
                mesh.AddVert(new Vector3(left, bottom), color, new Vector2(u0, v1));
                mesh.AddVert(new Vector3(left, top), color, new Vector2(u0, v0));
                mesh.AddVert(new Vector3(right, top), color, new Vector2(u1, v0));
                mesh.AddVert(new Vector3(right, bottom), color, new Vector2(u1, v1));
                mesh.AddTriangle(basis, basis + 1, basis + 2);
                mesh.AddTriangle(basis + 2, basis + 3, basis);
                x += glyph.advance * scale;
            }
        }
    }
}
