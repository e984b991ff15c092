using OpenTK;
using System;
using System.Collections.Generic;
using System.Numerics;
using Vector4 = OpenTK.Vector4;
#if __LANRODEX__
using Xamarin.Forms;
using Plugin.MtAdmob;
using Xamarin.Essentials;
#else
using System.Windows.Forms;
#endif

namespace GarsaNex {
	public class LoadMgr {
		public class MyStreamReader {
			public string[] contents;
			int curpos;

			public MyStreamReader() {
				curpos = 0;
			}
			public string ReadLine() {
				if (curpos >= contents.Length) return null;
				return contents[curpos++].Trim();
			}
		}
		public static MyStreamReader sr;
		private MainPage page;

		public LoadMgr(MainPage page_) {
			page = page_;
		}
		public void Load() {
			XPLib.GetFileContents();
		}
		public void DoLoad(string sceneDesc) {
			Scene0.chainForwardDesc = sceneDesc;
			page.hideHelpButton();
		}
	}
}
