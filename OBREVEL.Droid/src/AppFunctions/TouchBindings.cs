/*
 * Routes Android touch events from an XGridRenderer's view into its XGrid element, keeping the
 * live pointers in an immutable map keyed by pointer id as a string. TouchHandlerFactory turns a
 * curried sender-then-args F# function into an EventHandler through CallbackWrapper. TouchAttacher
 * and TouchDetacher add and remove that handler on the view's Touch event, and removal only works
 * when given the same delegate instance that was attached. TouchTracker shares the renderer and
 * the map through FSharpRef cells, rebuilds the map on each action and forwards it to the grid.
 */
using System;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Collections;

namespace AppFunctions
{
    internal static class TouchBindings
    {
		/// <summary>
		/// Logging function that sends every message to Common.DLog.TagD under the fixed "===&gt;"
		/// prefix and the tag given at construction; returning null is how the F# unit value is
		/// represented.
		/// </summary>
		[global::System.Serializable]
		internal sealed class DebugLogger : FSharpFunc<string, Unit> {
			[global::System.Diagnostics.DebuggerNonUserCode]
			internal DebugLogger(string tag) {
				this.Tag = tag;
			}
			public override Unit Invoke(string message) {
				Common.DLog.TagD("===>", Tag, message);
				return null;
			}

			[global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
			public string Tag;
		}
		[global::System.Serializable]
		internal sealed class TouchAttacher : FSharpFunc<EventHandler<global::Android.Views.View.TouchEventArgs>, Unit> {
			[global::System.Diagnostics.DebuggerNonUserCode]
			internal TouchAttacher(global::OBREVEL.Droid.XGridRenderer eventTarget) {
				this.eventTarget = eventTarget;
			}
			/// <summary>
			/// The cast to View exposes the Touch event; calling this twice with one delegate
			/// subscribes it twice.
			/// </summary>
			public override Unit Invoke(EventHandler<global::Android.Views.View.TouchEventArgs> eventDelegate) {
				((global::Android.Views.View)eventTarget).Touch += eventDelegate;
				return null;
			}

			[global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
			public global::OBREVEL.Droid.XGridRenderer eventTarget;
		}
		[global::System.Serializable]
		internal sealed class TouchDetacher : FSharpFunc<EventHandler<global::Android.Views.View.TouchEventArgs>, Unit> {
			[global::System.Diagnostics.DebuggerNonUserCode]
			internal TouchDetacher(global::OBREVEL.Droid.XGridRenderer eventTarget) {
				this.eventTarget = eventTarget;
			}
			/// <summary>
			/// Event removal matches by delegate equality, so a freshly built handler for the same
			/// callback detaches nothing.
			/// </summary>
			public override Unit Invoke(EventHandler<global::Android.Views.View.TouchEventArgs> eventDelegate) {
				((global::Android.Views.View)eventTarget).Touch -= eventDelegate;
				return null;
			}

			[global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
			public global::OBREVEL.Droid.XGridRenderer eventTarget;
		}
		[global::System.Serializable]
		[global::System.Runtime.InteropServices.StructLayout(global::System.Runtime.InteropServices.LayoutKind.Auto, CharSet = global::System.Runtime.InteropServices.CharSet.Auto)]
		[global::System.Runtime.CompilerServices.SpecialName]
		[global::Microsoft.FSharp.Core.CompilationMapping(global::Microsoft.FSharp.Core.SourceConstructFlags.Closure)]
		internal sealed class CallbackWrapper {
			public CallbackWrapper(FSharpFunc<object, FSharpFunc<global::Android.Views.View.TouchEventArgs, Unit>> callback) {
				this.callback = callback;
			}

			[global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
			public FSharpFunc<object, FSharpFunc<global::Android.Views.View.TouchEventArgs, Unit>> callback;

			/// <summary>
			/// Passes sender and args together to the curried callback, so the callback receives
			/// both in one call.
			/// </summary>
			internal void Invoke(object sender, global::Android.Views.View.TouchEventArgs args) {
				FSharpFunc<object, global::Android.Views.View.TouchEventArgs>.InvokeFast<Unit>(callback, sender, args);
			}
		}
		[global::System.Serializable]
		internal sealed class TouchHandlerFactory : FSharpFunc<FSharpFunc<object, FSharpFunc<global::Android.Views.View.TouchEventArgs, Unit>>, EventHandler<global::Android.Views.View.TouchEventArgs>> {
			[global::System.Diagnostics.DebuggerNonUserCode]
			internal TouchHandlerFactory() {
			}
			/// <summary>
			/// Each call creates a new wrapper and delegate, so the caller must keep the result to
			/// detach it later.
			/// </summary>
			public override EventHandler<global::Android.Views.View.TouchEventArgs> Invoke(FSharpFunc<object, FSharpFunc<global::Android.Views.View.TouchEventArgs, Unit>> callback) {
				return new EventHandler<global::Android.Views.View.TouchEventArgs>(new global::AppFunctions.TouchBindings.CallbackWrapper(callback).Invoke);
			}
		}
		[global::System.Serializable]
		internal sealed class TouchTracker : FSharpFunc<global::Android.Views.View.TouchEventArgs, Unit> {
			/// <summary>
			/// Ref cells let the renderer and the map be read and replaced across calls; the map is
			/// immutable, so every update assigns a new map to contents.
			/// </summary>
			public FSharpRef<global::OBREVEL.Droid.XGridRenderer> @this;
			public FSharpRef<FSharpMap<string, global::Xamarin.Forms.Point>> touchMap;

			public override Unit Invoke(global::Android.Views.View.TouchEventArgs arg) {
				global::Android.Views.MotionEvent motionEvent = arg.Event;
				// The renderer's Element must be an XGrid, or this cast throws before any action
				// is handled.
				global::OBREVEL.XGrid grid = (global::OBREVEL.XGrid)@this.contents.Element;
				int pointerId;
				int index;
				global::Android.Views.MotionEvent.PointerCoords coords;
				string key;
				switch (motionEvent.ActionMasked) {
				case global::Android.Views.MotionEventActions.Down:
					// For Down, ActionIndex is the first pointer, and GetX and GetY without an
					// index read that same pointer; the map is not cleared here, only on Up or
					// Cancel.
					pointerId = motionEvent.GetPointerId(motionEvent.ActionIndex);
					key = pointerId.ToString();
					global::Xamarin.Forms.Point position = new global::Xamarin.Forms.Point(motionEvent.GetX(), motionEvent.GetY());
					touchMap.contents = MapModule.Add<string, global::Xamarin.Forms.Point>(key, position, touchMap.contents);
					grid.TouchDown(touchMap.contents);
					return null;
				case global::Android.Views.MotionEventActions.Up:
				case global::Android.Views.MotionEventActions.Cancel:
					// Up or Cancel means no pointer remains, so the whole map is dropped and the
					// grid is told the gesture ended without positions.
					touchMap.contents = MapModule.Empty<string, global::Xamarin.Forms.Point>();
					grid.TouchEnded();
					return null;
				case global::Android.Views.MotionEventActions.Move:
					// One Move event carries every active pointer, so all of them are rewritten;
					// Add replaces an existing key's point.
					for (index = 0; index <= motionEvent.PointerCount - 1; index++) {
						pointerId = motionEvent.GetPointerId(index);
						key = pointerId.ToString();
						coords = new global::Android.Views.MotionEvent.PointerCoords();
						motionEvent.GetPointerCoords(index, coords);
						touchMap.contents = MapModule.Add<string, global::Xamarin.Forms.Point>(key, new global::Xamarin.Forms.Point(coords.X, coords.Y), touchMap.contents);
						// PointerCoords is a platform-backed object, so each one is disposed once
						// its X and Y are copied.
						coords.Dispose();
					}
					grid.TouchMove(touchMap.contents);
					return null;
				case global::Android.Views.MotionEventActions.PointerDown:
					// Every pointer is re-read, not just the new one, so TouchDown receives the
					// whole refreshed map, including fingers already down.
					for (index = 0; index <= motionEvent.PointerCount - 1; index++) {
						pointerId = motionEvent.GetPointerId(index);
						coords = new global::Android.Views.MotionEvent.PointerCoords();
						motionEvent.GetPointerCoords(index, coords);
						touchMap.contents = MapModule.Add<string, global::Xamarin.Forms.Point>(pointerId.ToString(), new global::Xamarin.Forms.Point(coords.X, coords.Y), touchMap.contents);
						coords.Dispose();
					}
					grid.TouchDown(touchMap.contents);
					return null;
				case global::Android.Views.MotionEventActions.PointerUp:
					pointerId = motionEvent.GetPointerId(motionEvent.ActionIndex);
					key = pointerId.ToString();
					// The pointer must already be in the map from an earlier Down, PointerDown or
					// Move, or the indexer throws; the grid gets only its last stored point.
					// Example: with keys "0" and "1" held and pointer 1 lifting, TouchUp receives
					// {"1": p}, and afterwards only "0" remains.
					grid.TouchUp(MapModule.Empty<string, global::Xamarin.Forms.Point>().Add(key, touchMap.contents[key]));
					// Removal comes after the lookup above, since the lookup needs the entry.
					touchMap.contents = MapModule.Remove<string, global::Xamarin.Forms.Point>(key, touchMap.contents);
					return null;
				default:
					return null;
				}
			}
		}
		[global::System.Serializable]
		internal sealed class ViewKeyMapper : FSharpFunc<global::Android.Views.View, string> {
			[global::System.Diagnostics.DebuggerNonUserCode]
			internal ViewKeyMapper(FSharpFunc<global::Android.Views.View, string> projection) {
				this.Projection = projection;
			}
			/// <summary>
			/// Applies the stored projection to the view and returns its string unchanged.
			/// </summary>
			public override string Invoke(global::Android.Views.View view) {
				return Projection.Invoke(view);
			}

			[global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
			public FSharpFunc<global::Android.Views.View, string> Projection;
		}
		[global::System.Serializable]
		internal sealed class CurriedViewKeyMapper : FSharpFunc<string, FSharpFunc<global::Android.Views.View, string>> {
			[global::System.Diagnostics.DebuggerNonUserCode]
			internal CurriedViewKeyMapper(FSharpFunc<string, FSharpFunc<global::Android.Views.View, string>> keySelector) {
				this.KeySelector = keySelector;
			}
			/// <summary>
			/// Applies the key to the selector and wraps the resulting view-to-string function in a
			/// ViewKeyMapper.
			/// </summary>
			public override FSharpFunc<global::Android.Views.View, string> Invoke(string key) {
				FSharpFunc<global::Android.Views.View, string> projection = KeySelector.Invoke(key);
				return new global::AppFunctions.TouchBindings.ViewKeyMapper(projection);
			}

			[global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
			public FSharpFunc<string, FSharpFunc<global::Android.Views.View, string>> KeySelector;
		}
    }
}
