/*
 * Wraps a bella.Svg in a struct whose read-only properties each call the same-named method on it
 * on every read, returning the result typed as Object.
 */
using System;

namespace bella.proxies {
    public struct Svg {
        readonly bella.Svg obj;

        public Svg(bella.Svg o) {
            obj = o;
        }

        public Object svg => obj.svg();

        public Object status => obj.status();

        public Object ok => obj.ok();

        public Object xres => obj.xres();

        public Object yres => obj.yres();

        public Object buf => obj.buf();

        public Object bg => obj.bg();

        public Object bgr => obj.bgr();
    }
}
