/*
 * Decodes an uncompressed 32-bit .aseprite resource embedded in the mod assembly and registers its
 * frames as an animation in CUCoreLib's cache. Load reads the bytes with TryReadEmbedded, and
 * TryDecode parses the header, frames and chunks into Layer, Frame, Cel and Tag lists.
 * ResolveRange then picks which frame indices to play. Bake composites each chosen frame into its
 * own point-filtered texture, which becomes a Sprite, and the sprites are registered at the single
 * rate that FramesPerSecond derives. Linked cels are filled in by ResolveLinks only after every
 * frame has been read. Failures are logged through Plugin.Logger and make Load return null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using CUCoreLib.Data;
using CUCoreLib.Helpers;
using UnityEngine;

namespace NewDescents
{
    /// <summary>
    /// Reads an animated sprite out of an .aseprite file embedded in this mod and
    /// registers it as a frame animation. Only 32-bit RGBA files are read. Each
    /// frame's visible layers are composited into a transparent texture of the
    /// file's full size, and each sprite is cut from it with a full-rect mesh.
    /// </summary>
    internal static class AsepriteAnimation
    {
        /// <summary>
        /// Frames begin at this byte offset, right after the fixed file header. TryDecode seeks
        /// here for frame 0, and TryReadEmbedded rejects any data no longer than this.
        /// </summary>
        private const int HeaderSize = 128;
        /// <summary>
        /// Read as a little-endian ushort straight after the 32-bit file size; any other value
        /// refuses the file.
        /// </summary>
        private const ushort FileMagic = 0xA5E0;
        /// <summary>
        /// Expected in each frame header straight after the frame's 32-bit byte length.
        /// </summary>
        private const ushort FrameMagic = 0xF1FA;
        /// <summary>
        /// Chunk types are compared against the ushort that follows each chunk's 32-bit size. Only
        /// layer, cel and tag chunks are parsed; every other type, palette included, is skipped by
        /// its declared size.
        /// </summary>
        private const ushort ChunkPalette = 0x0004;
        private const ushort ChunkLayer = 0x2004;
        private const ushort ChunkCel = 0x2005;
        private const ushort ChunkTag = 0x2018;

        /// <summary>
        /// Loads an embedded .aseprite file into CUCoreLib's animation cache.
        /// Every frame is baked into one full-size texture, and the sprite cut
        /// from it uses a full-rect mesh.
        /// </summary>
        /// <param name="tag">The named Aseprite tag whose frames, in order, become
        /// the animation. Null or blank keeps every frame.</param>
        internal static RegisteredSpriteAnimation Load(
            string id,
            string resource,
            string tag = null,
            float pixelsPerUnit = 8f
        )
        {
            // Either name being blank ends the load before any lookup. The id is also the cache
            // key and the prefix of every texture and sprite name made below.
            if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(resource))
            {
                return null;
            }

            // A resource that is not found, and one no longer than the header, both end up
            // reported here as not embedded.
            if (!TryReadEmbedded(resource, out var data))
            {
                Plugin.Logger?.LogError(
                    $"AsepriteAnimation: '{resource}' is not embedded in this mod."
                );
                return null;
            }

            // TryDecode logs its own reason for failing, so nothing more is logged here.
            if (!TryDecode(data, resource, out var width, out var height, out var layers,
                           out var frames, out var tags))
            {
                return null;
            }

            // The list order holds file frame indices. For a tag covering frames 4-7 it is [4, 5,
            // 6, 7], and sprite i is baked from frames[order[i]].
            var order = ResolveRange(tags, tag, frames.Count, resource);
            // ResolveRange has already logged the reason when it returns null.
            if (order == null || order.Count == 0)
            {
                return null;
            }

            // Every frame is baked into a texture of the file's own full size, so
            // each Sprite is cut from the whole image.
            var sprites = new Sprite[order.Count];
            for (var i = 0; i < order.Count; i++)
            {
                // Names use the position in the animation, not the file frame index, so they run
                // id_0, id_1 and so on wherever the tag starts.
                var texture = Bake($"{id}_{i}", width, height, layers, frames[order[i]]);
                // Bake returns null only when no composited pixel has any alpha. One fully
                // transparent frame therefore aborts the whole animation.
                if (texture == null)
                {
                    Plugin.Logger?.LogError(
                        $"AsepriteAnimation: frame {order[i]} of '{resource}' is empty."
                    );
                    // The frames baked before this one are released with it.
                    for (var baked = 0; baked < i; baked++)
                    {
                        UnityEngine.Object.Destroy(sprites[baked].texture);
                    }
                    return null;
                }

                // The rect spans the whole texture and the pivot sits at its centre. At the
                // default 8 pixels per unit, a 32x16 frame covers 4x2 world units. The 0 is the
                // sprite's extrude.
                sprites[i] = Sprite.Create(
                    texture,
                    new Rect(0f, 0f, width, height),
                    new Vector2(0.5f, 0.5f),
                    pixelsPerUnit,
                    0,
                    SpriteMeshType.FullRect
                );
                sprites[i].name = $"{id}_{i}";
            }

            var framesPerSecond = FramesPerSecond(order, frames, resource);
            var animation = AssetLoader.RegisterFrameAnimation(
                id,
                sprites,
                framesPerSecond,
                true
            );
            // Report only logs. The animation is returned as registered even when the cache check
            // fails.
            Report(animation, id, order.Count, width, height, framesPerSecond);
            return animation;
        }

        /// <summary>
        /// Logs a debug summary of the registration. It logs an error when either the returned
        /// animation is null or the lookup by id yields no first frame. It changes nothing that
        /// Load returns.
        /// </summary>
        private static void Report(
            RegisteredSpriteAnimation animation,
            string id,
            int frameCount,
            int width,
            int height,
            float framesPerSecond
        )
        {
            // Both the returned animation and what the cache reads back are checked.
            var cached = AssetLoader.GetCachedSpriteAnimation(id);
            // A cache entry counts only if its frames array has a non-null first element; frames
            // after the first are not inspected.
            var cachedFrames = cached != null && cached.Frames != null
                               && cached.Frames.Length > 0
                               && cached.Frames[0] != null;
            // The rate is printed with at most one decimal, so 12.5 fps shows as 12.5 and 10 fps
            // as 10.
            Plugin.Logger?.LogDebug(
                $"AsepriteAnimation: '{id}' baked {frameCount} frame(s) of {width}x{height} at "
                + $"{framesPerSecond:0.#} fps, cache reads back "
                + (cachedFrames ? $"{cached.Frames.Length} frame(s)" : "NOTHING") + "."
            );
            if (animation == null || !cachedFrames)
            {
                Plugin.Logger?.LogError(
                    $"AsepriteAnimation: '{id}' did not reach CUCoreLib's animation cache, "
                    + "so nothing will play it."
                );
            }
        }

        /// <summary>
        /// Frames per second at the average of the frames' durations. Uneven
        /// durations are played at that one steady rate, with a warning.
        /// </summary>
        private static float FramesPerSecond(
            IList<int> order, IList<Frame> frames, string resource)
        {
            // Each duration is raised to at least 1 ms before summing, so zero durations cannot
            // make the average zero and the rate infinite.
            var totalMs = 0;
            foreach (var index in order)
            {
                totalMs += Math.Max(1, frames[index].DurationMs);
            }
            // This test uses the raw durations, so a 0 and a 1 count as uneven even though both
            // add 1 ms to the total.
            if (order.Select(index => frames[index].DurationMs).Distinct().Count() > 1)
            {
                Plugin.Logger?.LogWarning(
                    $"AsepriteAnimation: '{resource}' has uneven frame durations; playing the "
                    + "loop at their average."
                );
            }
            // Worked example: durations of 100, 100 and 200 ms sum to 400 ms over 3 frames. That
            // averages 133.3 ms, and 1000 / 133.3 gives 7.5 fps.
            return 1000f / ((float)totalMs / order.Count);
        }

        /// <summary>
        /// The frame indices an animation plays, in order. A named tag narrows that
        /// to the range the file gave it, so a from/to that reaches past the frames
        /// is refused here rather than indexed into.
        /// </summary>
        private static List<int> ResolveRange(
            IList<Tag> tags, string tag, int frameCount, string resource)
        {
            // A null or blank tag means the whole file, frames 0 to frameCount - 1 in file order.
            if (string.IsNullOrWhiteSpace(tag))
            {
                return Enumerable.Range(0, frameCount).ToList();
            }

            // Names match case-insensitively. With duplicate names, the first tag read wins.
            var wanted = tags.FirstOrDefault(
                t => string.Equals(t.Name, tag, StringComparison.OrdinalIgnoreCase)
            );
            if (wanted == null)
            {
                Plugin.Logger?.LogError(
                    $"AsepriteAnimation: '{resource}' has no tag '{tag}'."
                );
                return null;
            }

            // From and To are both inclusive. A tag read as 2-5 fails here on a 4-frame file,
            // because To must be below 4.
            if (wanted.From < 0 || wanted.To < wanted.From || wanted.To >= frameCount)
            {
                Plugin.Logger?.LogError(
                    $"AsepriteAnimation: tag '{tag}' of '{resource}' covers frames "
                    + $"{wanted.From}-{wanted.To} of {frameCount}."
                );
                return null;
            }

            // The count is inclusive: From 2 and To 5 give 4 frames, [2, 3, 4, 5].
            return Enumerable.Range(wanted.From, wanted.To - wanted.From + 1).ToList();
        }

        /// <summary>
        /// Composites each visible layer's cel at its own offset, at its own opacity,
        /// over the sprite's full size. Returns null when nothing in the frame is
        /// visible.
        /// </summary>
        private static Texture2D Bake(
            string name, int width, int height, IList<Layer> layers, Frame frame)
        {
            // A new Color32 array is all zeros, so every canvas pixel starts as fully transparent
            // black.
            var pixels = new Color32[width * height];
            // Cels are drawn in the order their chunks appeared in the frame, each over what was
            // drawn before.
            foreach (var cel in frame.Cels)
            {
                // A cel whose layer number is past the layers read is ignored rather than indexed.
                if (cel.Layer < 0 || cel.Layer >= layers.Count)
                {
                    continue;
                }
                var layer = layers[cel.Layer];
                // Hidden layers draw nothing. So do cels left without pixels, whether their data
                // was unreadable, of no size, too large, or an unresolved link.
                if (!layer.Visible || cel.Pixels == null)
                {
                    continue;
                }
                // Example: a cel at 128 on a layer at 255 draws at about 0.5, and both at 128 draw
                // at about 0.25.
                var opacity = (cel.Opacity / 255f) * (layer.Opacity / 255f);
                if (opacity <= 0f)
                {
                    continue;
                }
                for (var y = 0; y < cel.Height; y++)
                {
                    // The cel's X and Y are signed canvas offsets. Rows and columns outside the
                    // canvas are clipped one by one, so a cel at X = -3 loses its first three
                    // columns.
                    var row = cel.Y + y;
                    if (row < 0 || row >= height)
                    {
                        continue;
                    }
                    for (var x = 0; x < cel.Width; x++)
                    {
                        var column = cel.X + x;
                        if (column < 0 || column >= width)
                        {
                            continue;
                        }
                        BlendOver(
                            ref pixels[row * width + column],
                            cel.Pixels[y * cel.Width + x],
                            opacity
                        );
                    }
                }
            }

            // The scan stops at the first pixel with non-zero alpha.
            var empty = true;
            for (var i = 0; i < pixels.Length; i++)
            {
                if (pixels[i].a != 0)
                {
                    empty = false;
                    break;
                }
            }
            if (empty)
            {
                return null;
            }

            // The file's rows run top to bottom and a texture's run bottom to top,
            // so every row is flipped once here.
            var flipped = new Color32[pixels.Length];
            // Worked example: with height 4, texture row 0 takes file row 3, and texture row 3
            // takes file row 0.
            for (var y = 0; y < height; y++)
            {
                Array.Copy(
                    pixels,
                    (height - 1 - y) * width,
                    flipped,
                    y * width,
                    width
                );
            }

            // No mipmaps are made, and point filtering keeps each texel sharp when the sprite is
            // scaled.
            var texture = new Texture2D(width, height, TextureFormat.RGBA32, false);
            texture.filterMode = FilterMode.Point;
            texture.name = name + " (aseprite)";
            texture.SetPixels32(flipped);
            // The pixels are uploaded and the texture stays readable on the CPU side.
            texture.Apply(updateMipmaps: false, makeNoLongerReadable: false);
            return texture;
        }

        // How a cel's own texels land on what is already below it: source-over.
        private static void BlendOver(ref Color32 destination, Color32 source, float opacity)
        {
            // The texel's own alpha is scaled by the combined cel and layer opacity. A texel that
            // comes out at zero leaves the destination as it was.
            var sourceAlpha = (source.a / 255f) * opacity;
            if (sourceAlpha <= 0f)
            {
                return;
            }
            var destinationAlpha = destination.a / 255f;
            var remaining = 1f - sourceAlpha;
            // Output alpha is a_s + a_d(1 - a_s). Worked example: a source at 0.5 over an opaque
            // destination gives 0.5 + 1 × 0.5 = 1.
            var outputAlpha = sourceAlpha + destinationAlpha * remaining;
            if (outputAlpha <= 0f)
            {
                destination = new Color32(0, 0, 0, 0);
                return;
            }
            // Each channel is weighted by its share of the alpha and divided by the output alpha,
            // so colours stay straight rather than premultiplied. Example: red 255 at 0.5 over
            // opaque red 0 gives (127.5 + 0) / 1 = 127.5, which the byte cast stores as 127.
            destination = new Color32(
                (byte)Mathf.Clamp(
                    (source.r * sourceAlpha + destination.r * destinationAlpha * remaining)
                        / outputAlpha,
                    0f,
                    255f
                ),
                (byte)Mathf.Clamp(
                    (source.g * sourceAlpha + destination.g * destinationAlpha * remaining)
                        / outputAlpha,
                    0f,
                    255f
                ),
                (byte)Mathf.Clamp(
                    (source.b * sourceAlpha + destination.b * destinationAlpha * remaining)
                        / outputAlpha,
                    0f,
                    255f
                ),
                (byte)Mathf.Clamp(outputAlpha * 255f, 0f, 255f)
            );
        }

        /// <summary>
        /// One entry per layer chunk, in the order read. A cel's Layer field indexes this list.
        /// </summary>
        private sealed class Layer
        {
            internal bool Visible;
            internal byte Opacity;
        }

        /// <summary>
        /// For a linked cel, Width and Height stay 0 until ResolveLinks copies them from the cel it
        /// borrows.
        /// </summary>
        private sealed class Cel
        {
            internal int Layer;
            internal int X;
            internal int Y;
            internal byte Opacity;
            internal int Width;
            internal int Height;
            // Top row first, as the file stores them, alpha straight.
            // Null until the cel has been read, or while a linked cel has not been
            // resolved yet.
            internal Color32[] Pixels;
            // A linked cel holds no pixels of its own; it borrows the pixels of the
            // cel on its own layer in frame LinkFrame.
            internal int LinkFrame = -1;
        }

        /// <summary>
        /// DurationMs is the raw duration from the frame header. Cels keeps chunk order, which is
        /// the order Bake draws them in.
        /// </summary>
        private sealed class Frame
        {
            internal int DurationMs;
            internal readonly List<Cel> Cels = new List<Cel>();
        }

        /// <summary>
        /// From and To are inclusive file frame indices and are not checked until ResolveRange.
        /// </summary>
        private sealed class Tag
        {
            internal string Name;
            internal int From;
            internal int To;
        }

        /// <summary>
        /// Walks the file frame by frame and chunk by chunk, seeking to each one by the sizes in
        /// the headers rather than by the bytes consumed. Those sizes must add up exactly to the
        /// data's length. The out lists are created before any check, so they are empty rather than
        /// null on failure.
        /// </summary>
        private static bool TryDecode(
            byte[] data,
            string resource,
            out int width,
            out int height,
            out List<Layer> layers,
            out List<Frame> frames,
            out List<Tag> tags)
        {
            width = height = 0;
            layers = new List<Layer>();
            frames = new List<Frame>();
            tags = new List<Tag>();
            var reader = new BinaryReader(new MemoryStream(data));
            try
            {
                // The declared file size is skipped without being compared; the check after the
                // last frame covers the length instead.
                reader.ReadUInt32(); // file size
                if (reader.ReadUInt16() != FileMagic)
                {
                    // Data starting with the bytes 'PK' gets its own message, telling how to
                    // resave the file.
                    Plugin.Logger?.LogError(
                        data.Length > 3 && data[0] == 'P' && data[1] == 'K'
                            ? $"AsepriteAnimation: '{resource}' is a compressed Aseprite file. "
                              + "Save it with File > Save As with 'Compress' off."
                            : $"AsepriteAnimation: '{resource}' is not an Aseprite file."
                    );
                    return false;
                }
                var frameCount = reader.ReadUInt16();
                width = reader.ReadUInt16();
                height = reader.ReadUInt16();
                var bitsPerPixel = reader.ReadUInt16();
                // Only 32 bits per pixel passes, and only with a non-zero size and at least one
                // frame.
                if (bitsPerPixel != 32 || width <= 0 || height <= 0 || frameCount == 0)
                {
                    Plugin.Logger?.LogError(
                        $"AsepriteAnimation: '{resource}' is {bitsPerPixel}-bit. Only RGB (32-bit) "
                        + "files carry per-pixel colour and alpha; use "
                        + "Sprite > Convert to > RGB Color."
                    );
                    return false;
                }

                // This is an absolute offset: each frame starts at the previous frame's start plus
                // that frame's byte length.
                var frameStart = (long)HeaderSize;
                for (var f = 0; f < frameCount; f++)
                {
                    // Seeking to frameStart keeps each frame independent of how many bytes the
                    // previous frame's chunks actually consumed.
                    reader.BaseStream.Position = frameStart;
                    var frameBytes = reader.ReadUInt32();
                    if (reader.ReadUInt16() != FrameMagic)
                    {
                        Plugin.Logger?.LogError(
                            $"AsepriteAnimation: frame {f} of '{resource}' has no frame header."
                        );
                        return false;
                    }
                    var chunkCount = reader.ReadUInt16();
                    var frame = new Frame { DurationMs = reader.ReadUInt16() };
                    // The two bytes after the duration are skipped unread.
                    reader.ReadUInt16();
                    var wideChunkCount = reader.ReadUInt32();
                    // The 16-bit count reads 0xFFFF when it cannot hold the frame's
                    // count; the 32-bit field is used then.
                    if (chunkCount == 0xFFFF)
                    {
                        chunkCount = (ushort)wideChunkCount;
                    }
                    frames.Add(frame);

                    // frameBytes includes the 16-byte frame header, so the chunks start 16 bytes
                    // in and must end exactly at frameEnd.
                    var frameEnd = frameStart + frameBytes;
                    var chunkStart = frameStart + 16;
                    for (var c = 0; c < chunkCount; c++)
                    {
                        reader.BaseStream.Position = chunkStart;
                        var chunkBytes = reader.ReadUInt32();
                        var chunkType = reader.ReadUInt16();
                        // chunkBytes counts its own 6 bytes of size and type. A size under 6, or
                        // one reaching past the frame, is refused before the body is read. For
                        // example, a 26-byte chunk has a 20-byte body.
                        if (chunkBytes < 6 || reader.BaseStream.Position + chunkBytes - 6 > frameEnd)
                        {
                            Plugin.Logger?.LogError(
                                $"AsepriteAnimation: chunk {chunkType:X4} of frame {f} in "
                                + $"'{resource}' runs past its frame."
                            );
                            return false;
                        }
                        // Each body is copied out, so the Read helpers index from 0 and cannot
                        // read into the next chunk.
                        var body = reader.ReadBytes((int)chunkBytes - 6);
                        switch (chunkType)
                        {
                            case ChunkPalette:
                                // The palette only matters to indexed files, which
                                // are refused above.
                                break;
                            case ChunkLayer:
                                ReadLayer(body, layers);
                                break;
                            case ChunkCel:
                                // The frame index is passed on only for log messages; the cel is
                                // attached to the frame object itself.
                                ReadCel(body, f, resource, frame);
                                break;
                            case ChunkTag:
                                ReadTags(body, tags);
                                break;
                        }
                        // Advancing by the declared size, not by what a helper consumed, keeps the
                        // walk on chunk boundaries.
                        chunkStart += chunkBytes;
                    }
                    // The chunk sizes must sum exactly to the frame's length. A frame with bytes
                    // left over, or with chunks that reach its end early, is refused.
                    if (chunkStart != frameEnd)
                    {
                        Plugin.Logger?.LogError(
                            $"AsepriteAnimation: frame {f} of '{resource}' holds "
                            + $"{chunkCount} chunk(s) that do not fill its {frameBytes} "
                            + "bytes."
                        );
                        return false;
                    }
                    frameStart = frameEnd;
                }

                // Trailing bytes after the last frame fail the file too, so the frame sizes must
                // account for every byte after the header.
                if (frameStart != data.Length)
                {
                    Plugin.Logger?.LogError(
                        $"AsepriteAnimation: '{resource}' has {data.Length - frameStart} byte(s) "
                        + "after its last frame."
                    );
                    return false;
                }
                // Links are resolved only once every frame's cels exist, because a linked cel may
                // name any frame, later ones included.
                ResolveLinks(frames, resource);
                return true;
            }
            catch (Exception error)
            {
                // Reads past the end of the stream, and index errors in the chunk helpers, all end
                // here as one logged failure.
                Plugin.Logger?.LogError(
                    $"AsepriteAnimation: '{resource}' could not be read: {error.Message}"
                );
                return false;
            }
            finally
            {
                reader.Dispose();
            }
        }

        /// <summary>
        /// Each layer chunk read appends one entry, so a cel's layer number is the position of its
        /// layer chunk among those read. Bit 0 of the first byte sets visibility.
        /// </summary>
        private static void ReadLayer(byte[] body, List<Layer> layers)
        {
            layers.Add(new Layer
            {
                Visible = (body[0] & 0x1) != 0,
                // A layer chunk too short to carry an opacity is taken as opaque.
                Opacity = body.Length > 12 ? body[12] : (byte)255
            });
        }

        private static void ReadTags(byte[] body, List<Tag> tags)
        {
            // Integers here are little-endian, low byte first: the bytes 0x03, 0x01 give 3 + 256 =
            // 259.
            var count = body[0] | (body[1] << 8);
            // Tag entries begin at byte 10. Each has 19 fixed bytes, with the name length at bytes
            // 17-18, followed by that many UTF-8 name bytes.
            var position = 10;
            // The loop stops early, keeping the tags already read, when the body cannot hold
            // another fixed part or a name runs past its end.
            for (var i = 0; i < count && position + 19 <= body.Length; i++)
            {
                var nameBytes = body[position + 17] | (body[position + 18] << 8);
                if (position + 19 + nameBytes > body.Length)
                {
                    break;
                }
                tags.Add(new Tag
                {
                    From = body[position] | (body[position + 1] << 8),
                    To = body[position + 2] | (body[position + 3] << 8),
                    Name = System.Text.Encoding.UTF8.GetString(body, position + 19, nameBytes)
                });
                // Example: an entry whose name is 4 bytes moves position from 10 to 10 + 19 + 4 =
                // 33 for the next entry.
                position += 19 + nameBytes;
            }
        }

        /// <summary>
        /// Adds the cel to the frame before reading its pixels, so a cel whose pixels fail still
        /// takes part in the frame and simply draws nothing.
        /// </summary>
        private static void ReadCel(byte[] body, int frameIndex, string resource, Frame frame)
        {
            if (body.Length < 9)
            {
                return;
            }
            // Casting through short makes the offsets signed: the bytes 0xFE, 0xFF give -2, so a
            // cel can start left of or above the canvas.
            var cel = new Cel
            {
                Layer = body[0] | (body[1] << 8),
                X = (short)(body[2] | (body[3] << 8)),
                Y = (short)(body[4] | (body[5] << 8)),
                Opacity = body[6]
            };
            frame.Cels.Add(cel);

            // Type 1 is a link, type 0 raw pixels and type 2 compressed pixels. Any other value is
            // logged and leaves the cel empty.
            var type = body[7] | (body[8] << 8);
            if (type == 1)
            {
                if (body.Length >= 18)
                {
                    // The linked frame number comes from bytes 16-17. A shorter body leaves
                    // LinkFrame at -1, and ResolveLinks then skips the cel.
                    cel.LinkFrame = body[16] | (body[17] << 8);
                }
                return;
            }
            if (type != 0 && type != 2)
            {
                Plugin.Logger?.LogError(
                    $"AsepriteAnimation: cel {frameIndex} of '{resource}' is tilemap-"
                    + "compressed, which this loader cannot read."
                );
                return;
            }
            if (body.Length < 20)
            {
                return;
            }
            // Both pixel kinds read width and height from bytes 16-19. A body shorter than 20
            // bytes leaves them 0 and the cel empty.
            cel.Width = body[16] | (body[17] << 8);
            cel.Height = body[18] | (body[19] << 8);
            if (cel.Width <= 0 || cel.Height <= 0 || cel.Width > 4096 || cel.Height > 4096)
            {
                // A cel of no size, or larger than this reader accepts, is left
                // without pixels.
                return;
            }

            // Raw pixels follow the 20 fixed bytes directly, while the compressed stream is
            // entered two bytes later, where Inflate expects it to begin.
            var stream = type == 2
                ? Inflate(body, 22, body.Length - 22, resource, frameIndex)
                : Slice(body, 20, body.Length - 20);
            // ReadPixels returns null for a missing stream too, so a failed inflate is logged
            // twice: once by Inflate, then here as 0 bytes.
            cel.Pixels = ReadPixels(stream, cel.Width, cel.Height);
            if (cel.Pixels == null)
            {
                Plugin.Logger?.LogError(
                    $"AsepriteAnimation: cel {frameIndex} of '{resource}' holds "
                    + $"{(stream != null ? stream.Length : 0)} byte(s), not the "
                    + $"{cel.Width * cel.Height * 4} of a {cel.Width}x{cel.Height} RGBA image."
                );
            }
        }

        /// <summary>
        /// One width*height*4-byte block, given either left to right or as row
        /// packets. A packet's count is in pixels, and one that runs past the end
        /// of its row is refused.
        /// </summary>
        private static Color32[] ReadPixels(byte[] stream, int width, int height)
        {
            if (stream == null)
            {
                return null;
            }
            var count = width * height;
            // A length of exactly width*height*4 is taken as plain pixels; a 2x2 cel of 16 bytes
            // goes straight to ToPixels.
            if (stream.Length == count * 4)
            {
                return ToPixels(stream, count);
            }
            // Any other length is read as packets: a little-endian pixel count followed by that
            // many 4-byte pixels, filling each row before the next.
            var bytes = new byte[count * 4];
            var source = 0;
            var destination = 0;
            for (var y = 0; y < height; y++)
            {
                var x = 0;
                while (x < width)
                {
                    if (source + 2 > stream.Length)
                    {
                        return null;
                    }
                    var packet = stream[source] | (stream[source + 1] << 8);
                    source += 2;
                    // Example: on a 5-pixel row with x at 3, a packet of 3 is refused because only
                    // 2 pixels remain in the row.
                    if (packet > width - x || source + packet * 4 > stream.Length)
                    {
                        return null;
                    }
                    Array.Copy(stream, source, bytes, destination, packet * 4);
                    source += packet * 4;
                    destination += packet * 4;
                    x += packet;
                }
            }
            // Bytes left after the last row also fail the read, so the packets must account for
            // the whole stream.
            if (source != stream.Length)
            {
                return null;
            }
            return ToPixels(bytes, count);
        }

        /// <summary>
        /// Gives each linked cel the width, height and pixel array of the cel on the same layer in
        /// the frame it names. The array is shared by reference, not copied.
        /// </summary>
        private static void ResolveLinks(List<Frame> frames, string resource)
        {
            foreach (var frame in frames)
            {
                for (var c = 0; c < frame.Cels.Count; c++)
                {
                    var cel = frame.Cels[c];
                    // Cels with pixels of their own are passed over. So are cels that hold no
                    // link, whether their pixels failed to load or were never read.
                    if (cel.Pixels != null || cel.LinkFrame < 0)
                    {
                        continue;
                    }
                    // A link can in turn point at a link; it is followed until a
                    // cel with pixels is found.
                    var source = cel.LinkFrame;
                    while (source >= 0 && source < frames.Count)
                    {
                        // The first cel on the same layer in the target frame is the one borrowed.
                        var borrowed = frames[source].Cels.FirstOrDefault(
                            candidate => candidate.Layer == cel.Layer
                        );
                        if (borrowed == null)
                        {
                            break;
                        }
                        if (borrowed.Pixels == null)
                        {
                            // The walk also ends when a LinkFrame is -1 or outside the file's
                            // frames, through the loop condition.
                            source = borrowed.LinkFrame;
                            continue;
                        }
                        cel.Width = borrowed.Width;
                        cel.Height = borrowed.Height;
                        cel.Pixels = borrowed.Pixels;
                        break;
                    }
                    // A link to a frame with no cel on that layer, or one that leads nowhere,
                    // leaves the cel without pixels, and Bake then skips it.
                    if (cel.Pixels == null)
                    {
                        Plugin.Logger?.LogError(
                            $"AsepriteAnimation: a cel of '{resource}' links to frame "
                            + $"{cel.LinkFrame}, which holds no pixels for that layer."
                        );
                    }
                }
            }
        }

        /// <summary>
        /// Takes four bytes per pixel as R, G, B and A, in that order, reading only the first
        /// count*4 bytes.
        /// </summary>
        private static Color32[] ToPixels(byte[] stream, int count)
        {
            var pixels = new Color32[count];
            for (var i = 0; i < count; i++)
            {
                pixels[i] = new Color32(
                    stream[i * 4],
                    stream[i * 4 + 1],
                    stream[i * 4 + 2],
                    stream[i * 4 + 3]
                );
            }
            return pixels;
        }

        /// <summary>
        /// Returns a copy of body from index from up to from + length. It returns null when that
        /// span is empty or not inside body, so a 20-byte raw cel sliced from byte 20 yields null.
        /// </summary>
        private static byte[] Slice(byte[] body, int from, int length)
        {
            if (length <= 0 || from < 0 || from + length > body.Length)
            {
                return null;
            }
            var slice = new byte[length];
            Array.Copy(body, from, slice, 0, length);
            return slice;
        }

        /// <summary>
        /// The pixels of a compressed cel are a zlib stream. The caller starts past
        /// its two-byte header, and DeflateStream inflates the rest.
        /// </summary>
        private static byte[] Inflate(
            byte[] body, int from, int length, string resource, int frameIndex)
        {
            var deflate = Slice(body, from, length);
            if (deflate == null)
            {
                Plugin.Logger?.LogError(
                    $"AsepriteAnimation: cel {frameIndex} of '{resource}' is not long "
                    + "enough to hold a zlib stream."
                );
                return null;
            }
            try
            {
                using (var source = new MemoryStream(deflate, writable: false))
                using (var inflater = new DeflateStream(source, CompressionMode.Decompress))
                using (var output = new MemoryStream())
                {
                    // The whole inflated output is kept whatever its size; ReadPixels then decides
                    // whether its length fits the cel.
                    inflater.CopyTo(output);
                    return output.ToArray();
                }
            }
            catch (Exception error)
            {
                // Corrupt deflate data surfaces as an exception from the stream and is logged as
                // this cel's failure, leaving the cel without pixels.
                Plugin.Logger?.LogError(
                    $"AsepriteAnimation: cel {frameIndex} of '{resource}' did not "
                    + $"inflate: {error.Message}"
                );
                return null;
            }
        }

        /// <summary>
        /// Reads an embedded resource by its full name, or else by a name ending in
        /// it, with slashes read as dots.
        /// </summary>
        private static bool TryReadEmbedded(string resource, out byte[] data)
        {
            data = null;
            var assembly = typeof(AsepriteAnimation).Assembly;
            // Example: "sprites/bat.aseprite" becomes "sprites.bat.aseprite", which matches a
            // manifest name such as "NewDescents.sprites.bat.aseprite" by its suffix.
            var normalized = resource.Trim().Replace('/', '.').Replace('\\', '.');
            var names = assembly.GetManifestResourceNames();
            // An exact match is preferred. Otherwise the first name ending in a dot plus the
            // normalized name is taken, so when several names end alike, the order in which the
            // assembly lists its resources decides.
            var name = names.FirstOrDefault(
                           n => string.Equals(n, normalized, StringComparison.OrdinalIgnoreCase)
                       )
                       ?? names.FirstOrDefault(
                           n => n.EndsWith("." + normalized, StringComparison.OrdinalIgnoreCase)
                       );
            if (name == null)
            {
                return false;
            }
            using (var stream = assembly.GetManifestResourceStream(name))
            {
                if (stream == null)
                {
                    return false;
                }
                using (var buffer = new MemoryStream())
                {
                    stream.CopyTo(buffer);
                    data = buffer.ToArray();
                }
            }
            // Anything no longer than the header cannot hold a frame.
            return data != null && data.Length > HeaderSize;
        }
    }
}
