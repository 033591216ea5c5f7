/*
 * Shows a RichText in a scrolling text view. It keeps its own copy of the RichText from the
 * sandbox object pool. Scroll sizes come from that copy, and the copy is freed on shutdown or
 * replacement.
 */
using BrivoZo.Exec;

namespace BrivoZo.Liquid {

	/// <summary>Uses for displaying rich text.</summary>
	/// <seealso cref="BrivoZo.Liquid.TextView"/>
	public class RichTextView : TextView {
		protected RichText richText;

		public RichText RichText { get { return richText; } }
		
		public RichTextView(Sandbox sandbox, int id) : base(sandbox, id) {}

		public override string Inspect() { return string.Format("RichTextView (Size: {0}x{1})", documentWidth, documentHeight); }

		public void Constructor(int width, int height, RichText richText) {
			if(richText == null) { RaiseError(ErrorCode.NullObject, ""); return; }
			// Must come before base.Constructor, which calls the overridden calcScrollBars. That
			// override reads richText.
			SetRichText(richText);
			base.Constructor(width, height, richText);
		}

		protected override void calcScrollBars() {
			viewWidth =               width;
			viewHeight =              height;
			if(hasHSB)       { viewHeight -= 17; }
			if(hasVSB)       { viewWidth -= 17; }
			if(hasStatusBar) { viewHeight -= STATUSBAR;   }
			
			// The extra 2 pixels widen the document past the widest line.
			documentWidth =           richText.MaxWidth + 2;
			hsbLeft =                 xOffset;
			hsbRight =                xOffset + viewWidth - 1;

			documentHeight =          richText.SumHeight;
			vsbTop =                  yOffset;
			vsbBottom =               yOffset + viewHeight - 1;

			updateScrollBars();
		}

		public void SetRichText(RichText richText) {
			if(richText == null) { RaiseError(ErrorCode.NullObject, ""); return; }
			// Passing the object already held does nothing. Otherwise the old copy goes back to
			// the pool and a new copy is taken.
			if(this.richText != richText) {
				sandbox.ObjectPool.Free(this.richText);
				this.richText = null;
				this.richText = sandbox.ObjectPool.Copy(richText) as RichText;
			}
		}

		protected override void shutdown() {
			sandbox.ObjectPool.Free(richText);
			richText = null;
			base.shutdown();
		}
	}
}
