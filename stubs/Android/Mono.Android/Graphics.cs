// Stand-in for Mono.Android's Android.Graphics (+ .Drawables) and Android.Resource.Attribute: colours, bitmaps as pixel arrays, drawing calls as no-ops.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Android.Content.Res;

namespace Android
{
    public static class Resource
    {
        public static class Attribute
        {
            public const int StateFocused = 16842908;
            public const int StateSelected = 16842913;
            public const int StatePressed = 16842919;
            public const int StateActivated = 16843518;
            public const int StateAccelerated = 16843547;
        }
    }
}

namespace Android.Graphics
{
    public struct Color
    {
        public Color(int argb)
        {
            A = (byte)(argb >> 24);
            R = (byte)(argb >> 16);
            G = (byte)(argb >> 8);
            B = (byte)argb;
        }

        public Color(int r, int g, int b, int a = 255)
        {
            A = (byte)a;
            R = (byte)r;
            G = (byte)g;
            B = (byte)b;
        }

        public byte A { get; set; }

        public byte R { get; set; }

        public byte G { get; set; }

        public byte B { get; set; }

        public static Color Transparent => new Color(0);

        public static Color Black => new Color(0, 0, 0);

        public static Color White => new Color(255, 255, 255);

        public static Color Red => new Color(255, 0, 0);

        /// <summary>
        /// #RGB, #ARGB, #RRGGBB or #AARRGGBB (or a few colour names).
        /// </summary>
        public static Color ParseColor(string colorString)
        {
            var s = colorString.Trim();
            // Only these four names are recognised here, while Android's parseColor also knows
            // names such as blue or gray, which throw in this stub.
            switch (s.ToLowerInvariant())
            {
                case "black": return Black;
                case "white": return White;
                case "red": return Red;
                case "transparent": return Transparent;
            }

            if (!s.StartsWith("#"))
            {
                throw new ArgumentException("Unknown color");
            }

            s = s.Substring(1);
            // The short #RGB and #ARGB forms are accepted here by doubling each digit, whereas
            // Android's parseColor accepts only #RRGGBB and #AARRGGBB and throws
            // IllegalArgumentException for the short forms.
            if (s.Length == 3 || s.Length == 4)
            {
                s = string.Concat(Array.ConvertAll(s.ToCharArray(), c => new string(c, 2)));
            }

            var value = uint.Parse(s, NumberStyles.HexNumber);
            return new Color((int)(s.Length == 6 ? value | 0xFF000000 : value));
        }

        public int ToArgb() => (A << 24) | (R << 16) | (G << 8) | B;

        public static implicit operator int(Color color) => color.ToArgb();

        public override string ToString() => "#" + ToArgb().ToString("x8");
    }

    public enum ImageFormatType
    {
        Unknown = 0,
        Nv21 = 17,
        Yuv420888 = 35
    }

    /// <summary>
    /// Pixels as ARGB ints; no decoding of image data (a decoded file gives a blank bitmap of the PNG's size).
    /// </summary>
    public class Bitmap : Java.Lang.Object
    {
        public Bitmap(int width, int height)
        {
            Width = width;
            Height = height;
            Pixels = new int[width * height];
        }

        public int Width { get; }

        public int Height { get; }

        public int[] Pixels { get; }

        public bool IsRecycled { get; private set; }

        /// <summary>
        /// The config argument is ignored here, unlike Android, which uses it to choose the
        /// bitmap's pixel format.
        /// </summary>
        public static Bitmap CreateBitmap(int width, int height, Config config) => new Bitmap(width, height);

        public void SetPixel(int x, int y, int color) => Pixels[y * Width + x] = color;

        /// <summary>
        /// Only sets the flag, so the pixels stay readable, whereas Android frees them and later
        /// pixel calls on a recycled bitmap throw.
        /// </summary>
        public void Recycle() => IsRecycled = true;

        public class Config : Java.Lang.Object
        {
            public static Config Argb8888 { get; } = new Config();
        }
    }

    public static class BitmapFactory
    {
        /// <summary>
        /// Gives a blank 1x1 bitmap for any id, unlike Android, which decodes the resource's image.
        /// </summary>
        public static Bitmap DecodeResource(Resources res, int id) => new Bitmap(1, 1);

        public static Bitmap DecodeFile(string pathName)
        {
            if (!File.Exists(pathName))
            {
                return null;
            }

            var header = new byte[24];
            using (var stream = File.OpenRead(pathName))
            {
                stream.ReadAtLeast(header, header.Length, false);
            }

            var isPng = header[1] == 'P' && header[2] == 'N' && header[3] == 'G';
            // A file that is not a PNG gives a blank 1x1 bitmap here, where Android would decode
            // the image or return null.
            return isPng
                ? new Bitmap((header[16] << 24) | (header[17] << 16) | (header[18] << 8) | header[19], (header[20] << 24) | (header[21] << 16) | (header[22] << 8) | header[23])
                : new Bitmap(1, 1);
        }
    }

    public class Rect : Java.Lang.Object
    {
        public Rect()
        {
        }

        public Rect(int left, int top, int right, int bottom)
        {
            Set(left, top, right, bottom);
        }

        public int Left { get; set; }

        public int Top { get; set; }

        public int Right { get; set; }

        public int Bottom { get; set; }

        public void Set(int left, int top, int right, int bottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }
    }

    public class RectF : Java.Lang.Object
    {
        public RectF(Rect r)
        {
            Left = r.Left;
            Top = r.Top;
            Right = r.Right;
            Bottom = r.Bottom;
        }

        public float Left { get; set; }

        public float Top { get; set; }

        public float Right { get; set; }

        public float Bottom { get; set; }
    }

    public class PorterDuff : Java.Lang.Object
    {
        public enum Mode
        {
            Clear,
            Src,
            SrcIn,
            SrcOver,
            Multiply
        }
    }

    public class Xfermode : Java.Lang.Object
    {
    }

    public class PorterDuffXfermode : Xfermode
    {
        public PorterDuffXfermode(PorterDuff.Mode mode)
        {
            Mode = mode;
        }

        public PorterDuff.Mode Mode { get; }
    }

    public class Paint : Java.Lang.Object
    {
        public Color Color { get; set; }

        public bool AntiAlias { get; set; }

        public Xfermode Xfermode { get; private set; }

        public Xfermode SetXfermode(Xfermode xfermode) => Xfermode = xfermode;
    }

    /// <summary>
    /// Draws nothing: the bitmaps keep their pixels.
    /// </summary>
    public class Canvas : Java.Lang.Object
    {
        public Canvas(Bitmap bitmap)
        {
            Bitmap = bitmap;
        }

        public Bitmap Bitmap { get; }

        public void DrawARGB(int a, int r, int g, int b)
        {
        }

        public void DrawOval(RectF oval, Paint paint)
        {
        }

        public void DrawBitmap(Bitmap bitmap, Rect src, Rect dst, Paint paint)
        {
        }
    }
}

namespace Android.Graphics.Drawables
{
    public class Drawable : Java.Lang.Object
    {
        public Color? ColorFilter { get; private set; }

        /// <summary>
        /// The mode is ignored and only the colour is kept, unlike Android, which applies the
        /// colour with the given mode.
        /// </summary>
        public void SetColorFilter(Color color, PorterDuff.Mode mode) => ColorFilter = color;
    }

    public class ColorDrawable : Drawable
    {
        public ColorDrawable(Color color)
        {
            Color = color;
        }

        public Color Color { get; set; }
    }

    public class StateListDrawable : Drawable
    {
        public List<KeyValuePair<int[], Drawable>> States { get; } = new List<KeyValuePair<int[], Drawable>>();

        public void AddState(int[] stateSet, Drawable drawable) => States.Add(new KeyValuePair<int[], Drawable>(stateSet, drawable));
    }
}
