// A short example of the calling program's part: it sets the client's settings from its arguments,
// logs in, uploads one file, lists the user's jobs, deletes the first one and logs out.
using System;
using System.Collections.Generic;
using log4net.Config;
using sydenor.printhub.notify;

namespace Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Six arguments are required: server, mode, user, password, MAC and file. The seventh,
            // the print properties, is optional and defaults to the empty JSON object "{}".
            if (args.Length < 6)
            {
                Console.Error.WriteLine("usage: mono Example.exe <server> <mode 0-3> <user> <password> <mac> <file to print> [print properties]");
                return 2;
            }
            // log4net's BasicConfigurator sends log output to the console, so log lines appear
            // next to this program's own messages.
            BasicConfigurator.Configure();
            ClientCommon.host = args[0];
            ClientCommon.mode = args[1];
            ClientCommon.userName = args[2];
            // ClientCommon.password holds the AES-encrypted Base64 form, so the plain password
            // from the command line is encrypted before it is stored.
            ClientCommon.password = ClientCommon.AesEncrypt(args[3]);
            ClientCommon.mac = args[4];

            if (!Login.Instance.connectServer())
            {
                Console.WriteLine("log-in failed: " + Login.Instance.errMsg);
                return 1;
            }
            Console.WriteLine("logged in as " + Login.Instance.getUserId());

            // PostFile gives null on success and an error text otherwise, which the next line
            // relies on.
            string error = Login.Instance.PostFile(args[5], args.Length > 6 ? args[6] : "{}");
            Console.WriteLine(error == null ? "uploaded " + args[5] : "upload failed: " + error);

            // getJobs can return null, for example when the job-list path cannot be served. Null
            // is replaced with an empty list so the loop and the count below still work.
            List<JobInfoModel> jobs = Login.Instance.getJobs() ?? new List<JobInfoModel>();
            foreach (JobInfoModel job in jobs)
            {
                Console.WriteLine("job " + job.Id + ": " + job.Name + ", " + job.CreateTime + ", " + job.PageCount + " pages, "
                    + job.SimpleDuplexType + ", " + job.ColorType + ", " + job.PageSize);
            }
            if (jobs.Count > 0)
            {
                Login.Instance.deleteJobs(jobs[0].Id);
                // The count comes from a fresh listing. If that listing returns null, the earlier
                // list is counted instead, and that list still includes the deleted job.
                Console.WriteLine("deleted job " + jobs[0].Id + ", " + (Login.Instance.getJobs() ?? jobs).Count + " left");
            }

            Login.Instance.exit();
            Console.WriteLine("logged out");
            return 0;
        }
    }
}
