using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Whisper.net;

namespace Selnerex.Speech.Engines;

internal sealed partial class WhisperEngine
{
    /// <summary>The second half of the native hooks: the lookups bound to the loaded library, the
    /// registration of a pass, and the measurement its first segment takes.</summary>
    private sealed partial class NativeWhisper
    {
        private readonly int noSpeech;

        /// <summary>Binds the library's exports and reads the vocabulary's landmarks from the
        /// loaded context; a missing export throws EntryPointNotFoundException, which TryCreate
        /// takes for basic mode.</summary>
        public unsafe NativeWhisper(nint context, nint library)
        {
            this.context = context;
            langId = (delegate* unmanaged[Cdecl]<byte*, int>)NativeLibrary.GetExport(library, "whisper_lang_id");
            tokenize = (delegate* unmanaged[Cdecl]<nint, byte*, int*, int, int>)NativeLibrary.GetExport(library, "whisper_tokenize");
            decodeWithState = (delegate* unmanaged[Cdecl]<nint, nint, int*, int, int, int, int>)NativeLibrary.GetExport(library, "whisper_decode_with_state");
            logitsFromState = (delegate* unmanaged[Cdecl]<nint, float*>)NativeLibrary.GetExport(library, "whisper_get_logits_from_state");
            int Ask(string name) => ((delegate* unmanaged[Cdecl]<nint, int>)NativeLibrary.GetExport(library, name))(context);
            sot = Ask("whisper_token_sot");
            translate = Ask("whisper_token_translate");
            vocabulary = Ask("whisper_n_vocab");
            noSpeech = Ask("whisper_token_nosp");
            Eot = Ask("whisper_token_eot");
            IsMultilingual = Ask("whisper_is_multilingual") != 0;
        }

        /// <summary>The language's index in the vocabulary, or -1 for a code it does not know.</summary>
        public unsafe int LanguageId(string code)
        {
            fixed (byte* text = Utf8z(code)) return langId(text);
        }

        /// <summary>How many tokens the text encodes to; 0 when it cannot be tokenized.</summary>
        public unsafe int TokenCount(string text)
        {
            var bytes = Utf8z(text);
            // A token covers at least one byte, so the buffer always has room.
            var tokens = new int[bytes.Length + 1];
            fixed (byte* input = bytes)
            fixed (int* output = tokens)
                return Math.Max(0, tokenize(context, input, output, tokens.Length));
        }

        /// <summary>
        /// Points the built processor's parameters at the hooks: the logits filter that ends a
        /// repeating tail, and a new-segment callback that measures the first segment when asked
        /// and then hands on to the library's own. A single-window pass decodes without
        /// timestamps and without non-speech tokens. The call stays under the context until
        /// Unregister; null when the parameters cannot be reached.
        /// </summary>
        public unsafe Call? Register(WhisperProcessor processor, bool single, bool prompted, int cap,
            List<string> allowed, bool measure, int threads)
        {
            if (ParamsField?.GetValue(processor) is not { } parameters) return null;
            var type = parameters.GetType();
            void Set(string name, object value) => NativeSupport.Field(type, name)!.SetValue(parameters, value);
            var call = new Call
            {
                Owner = this,
                OriginalNewSegment = (nint)NativeSupport.Field(type, "OnNewSegment")!.GetValue(parameters)!,
                Prompted = prompted,
                // No shorter tail can repeat often enough for RepeatsAtEnd. The token cap itself
                // is the builder's MaxTokensPerSegment.
                MinTokens = prompted ? WhisperRules.LoopRepeats : WhisperRules.PlainLoopRepeatsFor(1),
                Allowed = [.. allowed.Select(code => (Id: LanguageId(code), Code: code))
                    .Where(a => a.Id >= 0).Select(a => (sot + 1 + a.Id, a.Code))],
                Measure = measure,
                Threads = threads,
            };
            Set("NoTimestamps", (byte)(single ? 1 : 0));
            Set("SuppressNonSpeechTokens", (byte)(single ? 1 : 0));
            Set("OnNewSegment", (nint)(delegate* unmanaged[Cdecl]<nint, nint, int, nint, void>)&OnNewSegment);
            Set("LogitsFilterCallback", (nint)(delegate* unmanaged[Cdecl]<nint, nint, nint, int, float*, nint, void>)&OnLogits);
            Set("LogitsFilterCallbackData", (nint)0);
            ParamsField.SetValue(processor, parameters);
            Calls[context] = call;
            return call;
        }

        [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
        private static unsafe void OnNewSegment(nint ctx, nint state, int count, nint userData)
        {
            if (!Calls.TryGetValue(ctx, out var call)) return;
            try
            {
                // Only the first segment is measured: it holds the opening of the clip.
                if (call.Measure && call.Shares == null) call.Shares = call.Owner.Measure(ctx, state, call.Allowed, call.Threads);
            }
            catch
            {
                // Never let an exception unwind through the native caller.
            }
            // The library's own callback collects the segment.
            if (call.OriginalNewSegment != 0)
                ((delegate* unmanaged[Cdecl]<nint, nint, int, nint, void>)call.OriginalNewSegment)(ctx, state, count, userData);
        }

        /// <summary>
        /// Decodes the start-of-transcript token alone over the window just encoded: its softmax
        /// gives the no-speech share, and the highest language logit among the allowed codes
        /// the language the audio leans to.
        /// </summary>
        private unsafe Shares? Measure(nint ctx, nint state, (int Id, string Code)[] allowed, int threads)
        {
            int token = sot;
            if (decodeWithState(ctx, state, &token, 1, 0, threads) != 0) return null;
            float* logits = logitsFromState(state);
            if (logits == null) return null;
            float max = float.NegativeInfinity;
            for (int i = 0; i < vocabulary; i++) max = Math.Max(max, logits[i]);
            double sum = 0;
            for (int i = 0; i < vocabulary; i++) sum += Math.Exp(logits[i] - max);
            var share = (float)(Math.Exp(logits[noSpeech] - max) / sum);
            string? top = null;
            float best = float.NegativeInfinity;
            foreach (var (id, code) in allowed)
                if (logits[id] > best) { best = logits[id]; top = code; }
            return new Shares(share, top);
        }
    }
}
