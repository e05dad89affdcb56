/*
 * Shape of the slim configuration JSON: a list of items, each with a name and md5 strings.
 */
using System.Collections.Generic;

namespace WXTextureTools.Application.FirstBundle
{
    class JSON_SlimConf {
        public List<JSON_SlimConfItem> list = new List<JSON_SlimConfItem>();
    }

    class JSON_SlimConfItem {
        public string name;
        public List<string> md5 = new List<string>();
    }
}
