/*
 * Abstract job that takes one string argument, read from the job data.
 */
using CSBeHereEFModel;
using System.IO.Compression;
using System.Linq.Expressions;
using System.Security.Cryptography;

namespace MilaLio.Scheduling.Jobs
{
	public abstract class AddinJob : ATypedBase<string>
	{
	}
}
