/*
 * Loads remote pictures into frozen WPF bitmaps, keeping each download on disk under a hash of its
 * URL and sharing one task per URL or per fit request through concurrent dictionaries. Get returns
 * the whole picture as decoded. Fit builds a bitmap of exactly the target size: from a list of
 * copies of one picture it picks a wide enough copy by reading only its header, then crops it by
 * the focus point and Lanczos-resamples it. When a file cannot be read, both paths retry once
 * through the site's /api/app/jpg conversion address. Pending counts the Fetch and FitNow calls
 * still running.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ValvaVex;

public static class Images
{
    /// <summary>
    /// Keyed by URL; a failed Fetch removes its own entry, so a later Get can try again.
    /// </summary>
    static readonly ConcurrentDictionary<string, Task<BitmapSource>> Loading = new();   // полная картинка
    static readonly ConcurrentDictionary<string, Task<BitmapSource>> Fits = new();      // экранная
    static readonly ConcurrentDictionary<string, Task<string>> Files = new();           // файл на диске

    /// <summary>
    /// Raised at the start of Fetch and FitNow and lowered in their finally blocks, so it never
    /// stays raised after an exception.
    /// </summary>
    public static int Pending;
    /// <summary>
    /// Estimated bytes of the fitted bitmaps made so far (4 per pixel); reset together with Fits.
    /// </summary>
    static long fitBytes;

    public static Task<BitmapSource> Get(string url)
    {
        if (string.IsNullOrEmpty(url)) return Task.FromResult<BitmapSource>(null);
        return Loading.GetOrAdd(url, static u => Fetch(u));
    }

    public static Task<BitmapSource> Fit(List<ImgCopy> set, int tw, int th, double fx, double fy, double z = 1)
    {
        if (set == null || set.Count == 0 || tw < 1 || th < 1) return Task.FromResult<BitmapSource>(null);
        // The key uses only the first copy's URL, so it assumes every list for one picture starts
        // with the same copy.
        var key = set[0].Url + "|" + tw + "|" + th + "|" + fx.ToString("0.###") + "|" + fy.ToString("0.###") + "|" + z.ToString("0.###");
        // Eviction is all or nothing: past 400 entries or 160 MiB the whole cache is dropped;
        // tasks still running keep going but are no longer shared.
        if (Fits.Count > 400 || Interlocked.Read(ref fitBytes) > 160L << 20) { Fits.Clear(); Interlocked.Exchange(ref fitBytes, 0); }
        var t = Fits.GetOrAdd(key, _ => FitNow(set, tw, th, fx, fy, z));
        // A finished null result is dropped from the cache so the next call starts over; this call
        // still returns it.
        if (t.IsCompleted && t.Result == null) Fits.TryRemove(key, out _);
        return t;
    }

    static async Task<BitmapSource> FitNow(List<ImgCopy> set, int tw, int th, double fx, double fy, double z)
    {
        Interlocked.Increment(ref Pending);
        try
        {
            var copies = new List<ImgCopy>(set);
            // Sorting a copy by width lets both Find calls below return the narrowest copy that is
            // wide enough, and the last element serves as the widest fallback.
            copies.Sort((a, b) => a.W.CompareTo(b.W));
            // Сначала наименьшая, чьей ширины хватает на цель; потом, если нужно, побольше.
            var pick = copies.Find(c => c.W >= tw) ?? copies[copies.Count - 1];
            // Only the header of the first pick is read here; its real size feeds the need
            // estimate.
            var (file, iw, ih) = await Source(pick.Url);
            if (file == null) return null;
            // Ширина, которая НУЖНА: цель в доле от ШИРИНЫ, от размера окна и зума.
            double need = Math.Max((double)tw / iw, (double)th / ih) * z * iw;
            // С запасом в 1.6 раза от нужной ширины.
            var best = copies.Find(c => c.W >= need * 1.6) ?? copies[copies.Count - 1];
            // Example: target 800×600, pick 1000×500, z 1: max(0.8, 1.2)×1000 gives need 1200, so
            // the first copy of at least 1920 px is chosen. A second download happens only for a
            // wider copy.
            if (!ReferenceEquals(best, pick) && best.W > pick.W)
            {
                var b = await Source(best.Url);
                if (b.file != null) { file = b.file; iw = b.iw; ih = b.ih; }
            }
            return await Task.Run(() =>
            {
                var full = DecodeFull(file);
                // Sizes are taken again from the decoded pixels, since the file may now be the
                // wider copy.
                iw = full.PixelWidth; ih = full.PixelHeight;
                double k = Math.Max((double)tw / iw, (double)th / ih) * z;     // и ужатие, и растяжение
                // k is the cover scale: the image fills the target on both axes and the surplus on
                // one axis is cropped.
                double bw = iw * k, bh = ih * k;
                // Где на источнике сидит окно: fx и fy — где КРАЙ ФОТО на выводе ([0..1]).
                double x0 = ((tw - bw / z) * fx - (tw / 2.0)) * z + tw / 2.0;
                double y0 = ((th - bh / z) * fy - (th / 2.0)) * z + th / 2.0;
                // Example: tw 800, bw 1200, z 1: fx 0 gives x0 0 (left edge), fx 0.5 gives x0 −200
                // and srcX 166.7, fx 1 gives x0 −400 (right edge). The clamp keeps the crop inside
                // the scaled image.
                double srcX = Math.Clamp(-x0, 0, Math.Max(0, bw - tw)) / k;   // из источника
                double srcY = Math.Clamp(-y0, 0, Math.Max(0, bh - th)) / k;
                var r = Resample(full, srcX, srcY, k, tw, th);                // Ланцош
                Interlocked.Add(ref fitBytes, (long)tw * th * 4);
                return r;
            });
        }
        catch (Exception ex) { Log.Write("картинка", ex); return null; }
        finally { Interlocked.Decrement(ref Pending); }
    }

    static async Task<(string file, int iw, int ih)> Source(string url)
    {
        var file = await FileOf(url);
        if (file == null) return (null, 0, 0);
        try
        {
            // Throws when the file is not a readable image, which triggers the JPEG retry below.
            var (w, h) = await Task.Run(() => Header(file));     // оглавление выбирает ступень
            return (file, w, h);
        }
        catch (Exception) when (!url.Contains("/api/app/jpg"))
        {
            // Не вышло прочесть — просим у сайта ту же картинку в JPEG.
            var u = new Uri(url);
            // Only scheme, host and escaped path are sent; the filter ends the recursion after one
            // retry, because the new URL contains the endpoint.
            return await Source(u.GetLeftPart(UriPartial.Authority) + "/api/app/jpg?u=" +
                                Uri.EscapeDataString(u.AbsolutePath));
        }
    }

    /// Ширина и высота по заголовку, без декодирования пикселей.
    static (int w, int h) Header(string file)
    {
        using var fs = File.OpenRead(file);
        // DelayCreation with no caching lets the frame size be read without decoding the pixels.
        var dec = BitmapDecoder.Create(fs, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None);
        return (dec.Frames[0].PixelWidth, dec.Frames[0].PixelHeight);
    }

    static BitmapSource DecodeFull(string file)
    {
        using var fs = File.OpenRead(file);
        BitmapSource frame = BitmapDecoder.Create(fs, BitmapCreateOptions.PreservePixelFormat,
                                                  BitmapCacheOption.OnLoad).Frames[0];
        // Resample reads four bytes per pixel in B, G, R, A premultiplied order, so every picture
        // is converted to Pbgra32 first.
        if (frame.Format != PixelFormats.Pbgra32)
            frame = new FormatConvertedBitmap(frame, PixelFormats.Pbgra32, null, 0);
        // Frozen so that a bitmap built on a pool thread can be used on the UI thread.
        frame.Freeze();
        return frame;
    }

    // === Ужать ланцошем двумя ходами: горизонталь в буфер float, вертикаль дальше.
    static BitmapSource Resample(BitmapSource src, double sx, double sy, double k, int tw, int th)
    {
        int aw = src.PixelWidth, ah = src.PixelHeight;
        int rs1 = aw * 4;
        var src1 = new byte[rs1 * ah];
        src.CopyPixels(src1, rs1, 0);
        var (xs, xc, xw, xStride) = Weights(tw, aw, sx, k);
        var (ys, yc, yw, yStride) = Weights(th, ah, sy, k);

        // Какие строки источника нужны вертикали.
        int top = ah, bottom = -1;
        // Finds the span of source rows that any output row touches, so the horizontal pass skips
        // the rest of the image.
        for (int y = 0; y < th; y++)
        {
            top = Math.Min(top, ys[y]);
            bottom = Math.Max(bottom, ys[y] + yc[y] - 1);
        }
        int rows = bottom - top + 1;

        // Горизонталь: только эти строки, в буфер float.
        var hori = new float[rows * tw * 4];
        for (int j = 0; j < rows; j++)
        {
            int row = (top + j) * rs1;
            for (int x = 0; x < tw; x++)
            {
                float c0 = 0, c1 = 0, c2 = 0, c3 = 0;
                int s = xs[x], wo = x * xStride;
                for (int i = 0; i < xc[x]; i++)
                {
                    float w = xw[wo + i];
                    int o = row + (s + i) * 4;
                    c0 += src1[o] * w;
                    c1 += src1[o + 1] * w;
                    c2 += src1[o + 2] * w;
                    c3 += src1[o + 3] * w;
                }
                int d = (j * tw + x) * 4;
                hori[d] = c0; hori[d + 1] = c1; hori[d + 2] = c2; hori[d + 3] = c3;
            }
        }

        // Вертикаль: из буфера по столбцу в выход.
        var r = new byte[tw * th * 4];
        for (int y = 0; y < th; y++)
        {
            // off turns a source row into a row of the hori buffer, which starts at top.
            int off = ys[y] - top, wo = y * yStride;
            for (int x = 0; x < tw; x++)
            {
                float c0 = 0, c1 = 0, c2 = 0, c3 = 0;
                for (int i = 0; i < yc[y]; i++)
                {
                    float w = yw[wo + i];
                    int o = ((off + i) * tw + x) * 4;
                    c0 += hori[o] * w;
                    c1 += hori[o + 1] * w;
                    c2 += hori[o + 2] * w;
                    c3 += hori[o + 3] * w;
                }
                // Lanczos lobes can go below 0 or above 255, so each channel is clamped and
                // rounded.
                byte a = Clamp(c3);
                int d = (y * tw + x) * 4;
                r[d] = Math.Min(Clamp(c0), a);       // premultiplied не круче альфы
                r[d + 1] = Math.Min(Clamp(c1), a);
                r[d + 2] = Math.Min(Clamp(c2), a);
                r[d + 3] = a;
            }
        }
        var ms = BitmapSource.Create(tw, th, 96, 96, PixelFormats.Pbgra32, null, r, tw * 4);
        ms.Freeze();
        return ms;
    }

    /// <summary>
    /// Rounds to nearest: 127.6 gives 128, and −3 gives 0.
    /// </summary>
    static byte Clamp(float v)
    {
        if (v <= 0) return 0;
        if (v >= 255) return 255;
        return (byte)(v + 0.5f);
    }

    /// Веса Lanczos3 по одной оси: начало, число и веса для каждого пикселя вывода.
    static (int[] start, int[] count, float[] w, int stride) Weights(int outN, int inN, double origin, double k)
    {
        // step is source pixels per output pixel; k 0.5 gives step 2.
        double step = 1 / k;
        // When shrinking, the kernel is stretched by the step so that it averages over every
        // source pixel the output pixel covers; when enlarging it stays 3 pixels wide.
        double scale = Math.Max(1, step);          // при ужатии ядро шире
        double support = 3 * scale;
        // Weight slots per output pixel; support 6 gives 14 slots, and n is capped at this.
        int stride = (int)Math.Ceiling(support * 2) + 2;
        var start = new int[outN];
        var count = new int[outN];
        var w = new float[outN * stride];
        for (int i = 0; i < outN; i++)
        {
            // Maps the output pixel's center into source coordinates. Example: origin 0, step 2, i
            // 0 gives center 0.5, lo ceil(−5.5) clamped to 0, hi floor(6.5) = 6, so n = 7.
            double center = origin + (i + 0.5) * step - 0.5;
            int lo = (int)Math.Ceiling(center - support);
            int hi = (int)Math.Floor(center + support);
            lo = Math.Max(lo, 0);
            hi = Math.Min(hi, inN - 1);
            // If clamping leaves no pixel in range, the nearest source pixel gets the whole
            // weight.
            if (hi < lo)
                lo = hi = Math.Clamp((int)Math.Round(center), 0, inN - 1);
            int n = Math.Min(hi - lo + 1, stride);
            double sum = 0;
            for (int j = 0; j < n; j++)
            {
                double v = Lanczos((lo + j - center) / scale);
                w[i * stride + j] = (float)v;
                sum += v;
            }
            // Normalizing to a sum of 1 keeps brightness at the edges, where clamping has cut off
            // part of the kernel.
            if (sum != 0)
                for (int j = 0; j < n; j++)
                    w[i * stride + j] = (float)(w[i * stride + j] / sum);
            start[i] = lo;
            count[i] = n;
        }
        return (start, count, w, stride);
    }

    static double Lanczos(double x)
    {
        // Handled apart because the formula divides by p².
        if (x == 0) return 1;
        if (x <= -3 || x >= 3) return 0;
        double p = Math.PI * x;
        return 3 * Math.Sin(p) * Math.Sin(p / 3) / (p * p);
    }

    static Task<string> FileOf(string url)
    {
        var t = Files.GetOrAdd(url, static u => Download(u));
        // A failed download is forgotten so that it can be retried; a file already on disk is
        // reused without touching the network.
        if (t.IsCompleted && t.Result == null) Files.TryRemove(url, out _);
        return t;
    }

    static async Task<string> Download(string url)
    {
        try
        {
            var hash = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(url))).ToLowerInvariant();
            var ext = Path.GetExtension(new Uri(url).AbsolutePath);
            // Extensions of 2 to 5 characters with the dot are kept; anything else becomes ".img".
            var file = Path.Combine(Paths.Images, hash + (ext.Length > 1 && ext.Length < 6 ? ext : ".img"));
            if (!File.Exists(file))
            {
                var bytes = await Site.Http.GetByteArrayAsync(url);
                // Writing to a uniquely named temporary file and then moving it means readers
                // never see a partial file, even with parallel downloads; a failed write or move
                // leaves none behind.
                var tmp = file + "." + Guid.NewGuid().ToString("N") + ".new";
                // Move overwrites the target, so two parallel downloads of one URL both end with a
                // complete file.
                try { File.WriteAllBytes(tmp, bytes); File.Move(tmp, file, true); }
                finally { File.Delete(tmp); }
            }
            return file;
        }
        catch (Exception ex) { Log.Write("загрузка картинки " + url, ex); return null; }
    }

    static async Task<BitmapSource> Fetch(string url)
    {
        Interlocked.Increment(ref Pending);
        try
        {
            var hash = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(url))).ToLowerInvariant();
            var ext = Path.GetExtension(new Uri(url).AbsolutePath);
            var file = Path.Combine(Paths.Images, hash + (ext.Length > 1 && ext.Length < 6 ? ext : ".img"));
            // Same on-disk cache and naming as Download, so both paths reuse one file per URL.
            if (!File.Exists(file))
            {
                var bytes = await Site.Http.GetByteArrayAsync(url);
                // Each fetch writes its own temporary file, and a failed write or move leaves none
                // behind.
                var tmp = file + "." + Guid.NewGuid().ToString("N") + ".new";
                try { File.WriteAllBytes(tmp, bytes); File.Move(tmp, file, true); }
                finally { File.Delete(tmp); }
            }
            try
            {
                return await Task.Run(() => Decode(file));
            }
            catch (Exception) when (!url.Contains("/api/app/jpg"))
            {
                // Не вышло прочесть — просим у сайта ту же картинку в JPEG.
                var u = new Uri(url);
                // The converted picture goes through Get, so it is cached under its own URL too.
                var jpg = await Get(u.GetLeftPart(UriPartial.Authority) + "/api/app/jpg?u=" +
                                    Uri.EscapeDataString(u.AbsolutePath));
                // A bare throw rethrows the decode error, which the outer catch turns into a null
                // result.
                if (jpg == null) throw;
                return jpg;
            }
        }
        catch
        {
            // Dropping the entry lets a later Get for this URL start a fresh Fetch.
            Loading.TryRemove(url, out _);
            return null;
        }
        finally { Interlocked.Decrement(ref Pending); }
    }

    static BitmapSource Decode(string file)
    {
        using var fs = File.OpenRead(file);
        BitmapSource frame = BitmapDecoder.Create(fs, BitmapCreateOptions.PreservePixelFormat,
                                                  BitmapCacheOption.OnLoad).Frames[0];
        // WPF sizes a bitmap on screen by its DPI; re-creating it at 96 makes one pixel one unit.
        if (Math.Abs(frame.DpiX - 96) > 0.5)
        {
            // Чужое разрешение меняет размер на экране — приводим к 96.
            int stride = (frame.PixelWidth * frame.Format.BitsPerPixel + 7) / 8;
            // The stride rounds bits up to whole bytes: width 3 at 24 bpp gives (72 + 7) / 8 = 9.
            var px = new byte[stride * frame.PixelHeight];
            frame.CopyPixels(px, stride, 0);
            frame = BitmapSource.Create(frame.PixelWidth, frame.PixelHeight, 96, 96, frame.Format, frame.Palette, px, stride);
        }
        frame.Freeze();
        return frame;
    }
}
