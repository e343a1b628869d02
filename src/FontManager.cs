using System.Collections.Generic;
using System.Drawing;

namespace Tuoping {
    // 界面字体：微软雅黑 UI，缺失时由 GDI+ 回退；每种字号与样式只创建一次
    public static class FontManager {
        private const string Face = "Microsoft YaHei UI";
        private static readonly Dictionary<string, Font> _cache = new Dictionary<string, Font>();

        public static Font Get(float size, FontStyle style) {
            string key = size + "|" + style;
            lock (_cache) {
                Font f;
                if (!_cache.TryGetValue(key, out f)) {
                    f = new Font(Face, size, style);
                    _cache[key] = f;
                }
                return f;
            }
        }
    }
}
