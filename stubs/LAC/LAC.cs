// Stand-in for LAC, the lossless audio analyser that the program embeds as its resource "LAC" and
// that can't be had here. It is not the real analyser and does no spectral analysis. It takes the
// path of a WAV file, prints three header lines, then one '=' for each 2% of the sample data read,
// then "\n\nResult: <verdict>\n" and exits with 0. The verdict is "Upscaled" when the file has more
// than 16 bits per sample and no sample uses a bit below its top 16, else "Clean". A file that is
// not a readable RIFF/WAVE file of PCM samples gets a message on standard error and exit code 1.
using System;
using System.IO;
using System.Text;

namespace LAC {
    static class Program {
        const int Steps = 50;

        static String ReadTag(BinaryReader reader) {
            return Encoding.ASCII.GetString(reader.ReadBytes(4));
        }

        static int Main(String[] args) {
            try {
                using (BinaryReader reader = new BinaryReader(File.OpenRead(args[0]))) {
                    if (ReadTag(reader) != "RIFF" || reader.ReadUInt32() < 4 || ReadTag(reader) != "WAVE") {
                        throw new InvalidDataException("not a RIFF/WAVE file");
                    }

                    int formatTag = 0, channels = 0, sampleRate = 0, bits = 0;
                    String chunk;
                    // Chunks before "data" are skipped, but for "fmt ". Chunks are padded to even sizes.
                    while ((chunk = ReadTag(reader)) != "data") {
                        long size = reader.ReadUInt32();
                        if (chunk == "fmt " && size >= 16) {
                            formatTag = reader.ReadUInt16();
                            channels = reader.ReadUInt16();
                            sampleRate = reader.ReadInt32();
                            reader.ReadBytes(6);
                            bits = reader.ReadUInt16();
                            size -= 16;
                        }
                        reader.BaseStream.Seek(size + (size & 1), SeekOrigin.Current);
                    }
                    if ((formatTag != 1 && formatTag != 0xFFFE) || channels == 0 || bits == 0 || bits % 8 != 0) {
                        throw new InvalidDataException("no PCM format before the data");
                    }

                    Console.Write("LAC stand-in\nFile: " + args[0] + "\nFormat: " + sampleRate + " Hz, " + bits + " bits, " + channels + " channels\n");

                    int sampleBytes = bits / 8;
                    // The bits below the top 16 of a little-endian sample are in its first bytes.
                    int lowBytes = sampleBytes - 2;
                    bool lowBitsUsed = false;
                    long dataSize = reader.ReadUInt32();
                    long read = 0;
                    int printed = 0;
                    while (read < dataSize) {
                        byte[] buffer = reader.ReadBytes((int) Math.Min(dataSize - read, sampleBytes * 4096));
                        if (buffer.Length == 0) {
                            throw new EndOfStreamException("the sample data is cut short");
                        }
                        for (int i = 0; i + sampleBytes <= buffer.Length && !lowBitsUsed; i += sampleBytes) {
                            for (int b = 0; b < lowBytes; ++b) {
                                lowBitsUsed |= buffer[i + b] != 0;
                            }
                        }
                        read += buffer.Length;
                        for (; printed < read * Steps / dataSize; ++printed) {
                            Console.Write('=');
                        }
                    }
                    for (; printed < Steps; ++printed) {
                        Console.Write('=');
                    }

                    Console.Write("\n\nResult: " + (lowBytes > 0 && !lowBitsUsed ? "Upscaled" : "Clean") + "\n");
                    return 0;
                }
            } catch (Exception e) {
                Console.Error.WriteLine("LAC stand-in: " + e.Message);
                return 1;
            }
        }
    }
}
