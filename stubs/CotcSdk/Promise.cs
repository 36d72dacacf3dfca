// Stand-in for CotcSdk.Promise<T>, PromiseExtensions, CotcException and ErrorCode (XtraLife SDK): a promise
// settled once, whose callbacks run when it settles (or at once if it already has). Client calls to the
// game server stand-in answer through UnityEngine.EngineLoop.Post, i.e. on a later frame, as over a network.
using System;
using System.Collections.Generic;
using CotcSdk.Server;

namespace CotcSdk {
	public enum ErrorCode { Ok = 0, NetworkError = 2000, ServerError = 2001, Canceled = 2005, BadParameters = 2104 }

	public class CotcException : Exception {
		public ErrorCode ErrorCode;
		public int HttpStatusCode;
		/// <summary>A server error as an HTTP status (400 bad request, 401 bad credentials, ...).</summary>
		public CotcException(int httpStatusCode, string message) : this(ErrorCode.ServerError, httpStatusCode, message) { }
		public CotcException(ErrorCode code, int httpStatusCode, string message) : base(message) {
			ErrorCode = code;
			HttpStatusCode = httpStatusCode;
		}
		public override string ToString() { return "CotcException " + ErrorCode + " (" + HttpStatusCode + "): " + Message; }
	}

	public class Promise<PromisedT> {
		bool settled;
		PromisedT value;
		Exception error;
		List<Action> waiting = new List<Action>();

		public Promise() { }

		public void Resolve(PromisedT v) {
			if (settled) return;
			value = v;
			Settle();
		}

		public void Reject(Exception e) {
			if (settled) return;
			error = e ?? new Exception("rejected");
			Settle();
		}

		void Settle() {
			settled = true;
			List<Action> list = waiting;
			waiting = null;
			foreach (Action a in list) a();
		}

		void OnSettled(Action a) {
			if (settled) a(); else waiting.Add(a);
		}

		/// <summary>Runs the callback on success; the returned promise carries the same outcome,
		/// or the callback's exception.</summary>
		public Promise<PromisedT> Then(Action<PromisedT> onResolved) {
			Promise<PromisedT> next = new Promise<PromisedT>();
			OnSettled(() => {
				if (error != null) { next.Reject(error); return; }
				try { onResolved(value); }
				catch (Exception e) { next.Reject(e); return; }
				next.Resolve(value);
			});
			return next;
		}

		/// <summary>Chains another asynchronous step on success.</summary>
		public Promise<ConvertedT> Then<ConvertedT>(Func<PromisedT, Promise<ConvertedT>> onResolved) {
			Promise<ConvertedT> next = new Promise<ConvertedT>();
			OnSettled(() => {
				if (error != null) { next.Reject(error); return; }
				try { onResolved(value).Done(next.Resolve, next.Reject); }
				catch (Exception e) { next.Reject(e); }
			});
			return next;
		}

		/// <summary>Handles a failure. The returned promise resolves with the value on success; after a handled
		/// failure it stays pending (rejected only if the handler itself throws).</summary>
		public Promise<PromisedT> Catch(Action<Exception> onRejected) {
			Promise<PromisedT> next = new Promise<PromisedT>();
			OnSettled(() => {
				if (error == null) { next.Resolve(value); return; }
				try { onRejected(error); }
				catch (Exception e) { next.Reject(e); }
			});
			return next;
		}

		public void Done(Action<PromisedT> onResolved, Action<Exception> onRejected) {
			OnSettled(() => {
				try {
					if (error == null) { if (onResolved != null) onResolved(value); }
					else if (onRejected != null) onRejected(error);
					else Unhandled(error);
				}
				catch (Exception e) { UnityEngine.Debug.LogError("Exception in promise callback: " + e); }
			});
		}

		public void Done(Action<PromisedT> onResolved) { Done(onResolved, null); }

		public void Done() { Done(null, null); }

		static void Unhandled(Exception e) { UnityEngine.Debug.LogError("Unhandled promise rejection: " + e); }
	}

	public static class PromiseExtensions {
		/// <summary>Settles the other promise with this one's outcome.</summary>
		public static Promise<T> ForwardTo<T>(this Promise<T> promise, Promise<T> other) {
			promise.Done(other.Resolve, other.Reject);
			return other;
		}
	}

	/// <summary>Carries a request to the server stand-in now and delivers its answer on the next frame.</summary>
	internal static class Request {
		public static Promise<T> Send<T>(Func<T> work) {
			Promise<T> p = new Promise<T>();
			T result = default(T);
			Exception error = null;
			try { result = work(); }
			catch (CotcException e) { error = e; }
			catch (Exception e) {
				UnityEngine.Debug.LogError("[server] " + e);
				error = new CotcException(500, e.Message);
			}
			UnityEngine.EngineLoop.Post(() => { if (error != null) p.Reject(error); else p.Resolve(result); });
			return p;
		}

		/// <summary>Server call answered by a Bundle (copied, as if it came over the network) turned into T.</summary>
		public static Promise<T> Send<T>(Func<Bundle> work, Func<Bundle, T> convert) {
			return Send(() => convert(work().Clone()));
		}
	}
}
