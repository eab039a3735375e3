using CSBeHereEFModel;
using System.IO.Compression;
using System.Linq.Expressions;
using System.Security.Cryptography;
using System.Data.Entity;

namespace MilaLio.Scheduling.Jobs
{
	/// <summary>
	/// Needs no parameters from the job data map.
	/// </summary>
	public abstract class UploadOfflineDataJob : ATypedBase
	{
	}
}
