/*
 * Bundles a script text with two boolean flags, Log and RqWebSrv.
 */
using System;

namespace RalvoTo.Xwc.Core.Infrastructure.Bridge
{
	class JsQueueObject
	{
		public string Js { get; set; }
		public Boolean Log { get; set; }
		public Boolean RqWebSrv { get; set; }
	}
}
