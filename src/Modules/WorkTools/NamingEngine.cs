using System;
using System.IO;
using Sofa.Core.Text;

namespace NorroBex.Modules.WorkTools
{
    internal static class NamingEngine
    {
        /// <summary>Token motoru: {Seq} / {Counter} sayaçtan, diğer token'lar resolver ile çözülür.
        /// {Seq}'in biçimi ondalık formattır: 1 → {Seq:0000} → 0001.</summary>
        public static string Render(NamingScheme s, long seq, Func<string, string, string> resolver = null)
        {
            string tpl = string.IsNullOrWhiteSpace(s?.Template) ? "{Seq}" : s.Template;
            return TokenTemplate.SafeFileName(TokenTemplate.Render(tpl, delegate (string n, string a)
            {
                string k = (n ?? "").ToLowerInvariant();
                if (k == "seq" || k == "counter") return RenameEngine.FormatSeq(seq, a);
                return resolver != null ? resolver(n, a) : null;
            }));
        }

        /// <summary>CounterKey yoksa şemanın adı kullanılır.</summary>
        public static string CounterKey(NamingScheme s, Func<string, string, string> resolver = null)
        {
            string baseKey = string.IsNullOrWhiteSpace(s?.Name) ? "default" : s.Name.Trim();
            if (string.IsNullOrWhiteSpace(s?.CounterKey)) return baseKey;
            return baseKey + "|" + TokenTemplate.Render(s.CounterKey, delegate (string n, string a) { return resolver != null ? resolver(n, a) : null; });
        }

        /// <summary>Diskte çakışma varsa atlama seçeneğiyle sıradaki boş sayıyı verir; (ad, seq).</summary>
        public static ValueTuple<string, long> Next(CounterStore store, NamingScheme s, Func<string, string, string> resolver,
            Func<string, bool> exists, int maxTries = 1000)
        {
            string key = CounterKey(s, resolver);
            for (int i = 0; i < maxTries; i++)
            {
                long seq = store.Next(key, s.Start, s.Step == 0 ? 1 : s.Step);
                string name = Render(s, seq, resolver);
                if (!s.SkipExisting || exists == null || !exists(name)) return ValueTuple.Create(name, seq);
            }
            throw new InvalidOperationException("No free number found after " + maxTries + " attempts (" + key + ")");
        }

        /// <summary>Numbering paneli canlı önizlemesi — sayacı ILERLETMEZ (bkz. Peek).</summary>
        public static string Preview(CounterStore store, NamingScheme s, Func<string, string, string> resolver)
        {
            string key = CounterKey(s, resolver);
            long next;
            try { next = store.Peek(key, s.Start); } catch { next = s.Start; } // gerçek sayacı ilerletme
            return Render(s, next, resolver);
        }
    }
}
