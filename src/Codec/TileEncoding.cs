/*
 * Byte tags for tile encodings, numbered in declaration order from Solid 0 to Jpeg 5.
 */
namespace RemoteDesktop.Core.Codec;

public enum TileEncoding : byte { Solid, Deflate, Palette4, Palette8, Cached, Jpeg }
