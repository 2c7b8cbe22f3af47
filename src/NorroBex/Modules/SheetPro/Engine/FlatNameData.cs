using System;

namespace NorroBex.Modules.SheetPro.Engine
{
    /// <summary>Bir desen dosyasının adı için belirteç değerleri (bkz. <see cref="SpTemplate"/>).</summary>
    internal sealed class FlatNameData
    {
        public string FileName = "", Config = "", Body = "", Material = "";
        public int ConfigCount = 1, BodyCount = 1, Seq;
        public double ThicknessMm, Qty;
        /// <summary>{Prop:Ad} belirteci için özel alan okuyucu.</summary>
        public Func<string, string> Prop;
    }
}
