/*
 * COM enumeration of version kinds, embedded as a type-equivalent interop type.
 */
using System.Runtime.InteropServices;

namespace CaseWare
{
	[TypeIdentifier("5bd17e3f-3eaf-11d3-86ca-00105a22894e", "CaseWare.CWVersionType")]
	public enum CWVersionType
	{
		vtAPP,
		vtTLB,
		vtAPPFull,
		vtAPPDate,
		vtFile
	}
}
