using System.Text;

namespace Selnerex.Tests.Speech;

/// <summary>
/// Test helper: writes a whisper ggml model file with the multilingual large-v3 vocabulary size,
/// 100 languages and 128 mel bands, but one layer of width 8 and seeded random weights, so the
/// native library loads it and decodes in milliseconds. The decoder's last norm puts out a
/// constant vector of ones, so every logit is the sum of its token's embedding row: zero, except
/// the rows the caller sets.
/// </summary>
internal static class TinyWhisperModel
{
    public static void Write(string path, IReadOnlyDictionary<int, float> rows)
    {
        const int Vocabulary = 51866, AudioCtx = 1500, TextCtx = 448, Width = 8, Heads = 2, Mels = 128, Bins = 201;
        var random = new Random(7);
        using var writer = new BinaryWriter(File.Create(path));
        writer.Write(0x67676d6c);
        // n_vocab, n_audio_ctx, n_audio_state, n_audio_head, n_audio_layer, n_text_ctx,
        // n_text_state, n_text_head, n_text_layer, n_mels, ftype (matrices f16)
        foreach (var value in new[] { Vocabulary, AudioCtx, Width, Heads, 1, TextCtx, Width, Heads, 1, Mels, 1 })
            writer.Write(value);
        writer.Write(Mels);
        writer.Write(Bins);
        for (var i = 0; i < Mels * Bins; i++) writer.Write((float)random.NextDouble() * 0.01f);
        // Every byte is a token of its own; the library names the rest of the vocabulary itself.
        writer.Write(256);
        for (var b = 0; b < 256; b++)
        {
            writer.Write(1);
            writer.Write((byte)b);
        }

        void Tensor(string name, params int[] shape) => Filled(name, _ => (float)(random.NextDouble() - 0.5) * 0.2f, shape);
        void Filled(string name, Func<long, float> value, params int[] shape)
        {
            var bytes = Encoding.UTF8.GetBytes(name);
            // Weight matrices and convolution kernels are f16, the rest f32.
            var half = name.EndsWith(".weight") && (shape.Length == 3 || shape.Length == 2 && shape[0] > 1);
            writer.Write(shape.Length);
            writer.Write(bytes.Length);
            writer.Write(half ? 1 : 0);
            foreach (var size in shape) writer.Write(size);
            writer.Write(bytes);
            for (long i = 0, count = shape.Aggregate(1L, (a, b) => a * b); i < count; i++)
            {
                if (half) writer.Write((Half)value(i)); else writer.Write(value(i));
            }
        }
        void Norm(string name) { Tensor(name + ".weight", Width); Tensor(name + ".bias", Width); }
        void Linear(string name, int input, int output, bool bias = true)
        {
            Tensor(name + ".weight", input, output);
            if (bias) Tensor(name + ".bias", output);
        }
        void Attention(string name)
        {
            Linear(name + ".query", Width, Width);
            Linear(name + ".key", Width, Width, bias: false);
            Linear(name + ".value", Width, Width);
            Linear(name + ".out", Width, Width);
        }
        void Block(string name, bool cross)
        {
            Norm(name + ".mlp_ln");
            Linear(name + ".mlp.0", Width, 4 * Width);
            Linear(name + ".mlp.2", 4 * Width, Width);
            Norm(name + ".attn_ln");
            Attention(name + ".attn");
            if (!cross) return;
            Norm(name + ".cross_attn_ln");
            Attention(name + ".cross_attn");
        }

        Tensor("encoder.positional_embedding", Width, AudioCtx);
        Tensor("encoder.conv1.weight", 3, Mels, Width);
        Tensor("encoder.conv1.bias", 1, Width);
        Tensor("encoder.conv2.weight", 3, Width, Width);
        Tensor("encoder.conv2.bias", 1, Width);
        Norm("encoder.ln_post");
        Block("encoder.blocks.0", cross: false);
        Tensor("decoder.positional_embedding", Width, TextCtx);
        Filled("decoder.token_embedding.weight", i => rows.GetValueOrDefault((int)(i / Width)), Width, Vocabulary);
        Filled("decoder.ln.weight", _ => 0, Width);
        Filled("decoder.ln.bias", _ => 1, Width);
        Block("decoder.blocks.0", cross: true);
    }
}
