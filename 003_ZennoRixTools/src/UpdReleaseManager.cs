/*
 * Decides whether to prompt for an update and returns the next prompt time as whole seconds since
 * the Unix epoch, which the caller passes back on the next call. The constructor builds the
 * UpdateForm whose resource manager supplies the prompt text. UpdReleaseNeeded compares the stored
 * time with the current one and asks the user, then either shows the form or moves the reminder
 * one interval ahead.
 */
using System;
using System.Text;
using System.Windows.Forms;


/*
 * This Class decides when the update reminder has to be shown
 * 
*/
namespace ZennoRix.Tools
{
    public class UpdReleaseManager
    {
        static DateTime DEV_INIT_DT = new DateTime(2017, 1, 12);

        DateTime CurrCheckDT;

        TimeSpan reminderInterval;

        int testValueReleaseNotNeeded;//606224633

       public UpdateForm  GetUpdForm
        {
            get { return UFormObj; }
        }

       UpdateForm UFormObj;


        public UpdReleaseManager(System.Reflection.Assembly calling_ass)
        {
            testValueReleaseNotNeeded = 606224633;

            reminderInterval = new TimeSpan(3, 0, 0, 0); //x days

            UFormObj = new UpdateForm( calling_ass );
        }


        //remTime: next alert time as seconds since 1970-01-01
        //returns the next alert time as seconds since 1970-01-01
        public int UpdReleaseNeeded( DateTime a_currDT, int remTime )
        {
            // This stored value skips every check and is returned unchanged.
            if (remTime == testValueReleaseNotNeeded)
            {
                return remTime;
            }

            if (a_currDT >= DEV_INIT_DT)
            {
                if (remTime <= 0)
                {
                    CurrCheckDT = a_currDT;
                }
                else
                {
                    CurrCheckDT = new DateTime(1970, 01, 01, 0, 0, 0, 0).AddSeconds(remTime);

                    // A stored time more than one interval past now is reset to the current time,
                    // so a large value cannot postpone the prompt indefinitely.
                    if (CurrCheckDT > DateTime.Now.Add(reminderInterval))
                    {
                        CurrCheckDT = a_currDT;
                    }
                }


                if (a_currDT >= CurrCheckDT)
                {
                    if (MessageBox.Show(UFormObj.GetRM.GetString("UpdFormMessage", System.Threading.Thread.CurrentThread.CurrentCulture), UFormObj.GetRM.GetString("UpdFormTitle", System.Threading.Thread.CurrentThread.CurrentCulture), MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) == DialogResult.Yes)
                    {
                        ShowUpdForm();
                    }
                    else
                    {
                        // Declining moves the reminder one interval later: a due time of 86400
                        // returns 345600.
                        return GetUTCSM(CurrCheckDT.Add(reminderInterval));
                    }
                }
            }

            // Reached when the prompt is not yet due or after the user chose Yes. The due time is
            // returned unchanged, so after Yes the prompt appears again on the next call.
            return GetUTCSM(CurrCheckDT);
        }

        private void ShowUpdForm()
        {
            UFormObj.Show();
        }



        private int GetUTCSM( DateTime datetime )
        {
            DateTime dateutcStart = new DateTime(1970, 01, 01, 0, 0, 0, 0);

            // Rounds down to the whole second, so one day and half a second after the epoch gives
            // 86400.
            return (int)Math.Floor((datetime - dateutcStart).TotalSeconds);
        }
    }
}
