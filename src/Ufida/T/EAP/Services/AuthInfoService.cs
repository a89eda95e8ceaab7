/*
 * Runs a registration check through DogInvoke.GetDogSub using today's date. It returns false on a
 * zero result, on a "dogVerifyError" message or on any exception.
 */
using System;
using Util;
using Ufida.T.EAP.Utils;
using Ufida.T.EAP.Dal;
using Ufida.T.EAP.Interface;

using Ufida.T.EAP.Logging;
 
  
namespace Ufida.T.EAP.Services
{
	//验证注册信息
	class AuthInfoService: IAuthInfoService
	{
		#region IAuthInfoService 成员
		public bool authInfo()
		{
			string msg = null;
			try
			{
				string nowDt=DateTime.Now.ToString(@"yyyy-MM-dd");
				DogInvoke di = new DogInvoke();
				int db = di.GetDogSub("XS", 52, nowDt, out msg);
				
				// msg may stay null, so it is tested before Equals; a nonzero result still fails
				// if msg reports the error.
				if (db == 0 || (msg !=null && msg.Equals("dogVerifyError")))
				{
					return false;
				}
				else
				{
					return true;
				}
			}
			catch
			{
				return false;
			}
		}

		#endregion
	}
}
