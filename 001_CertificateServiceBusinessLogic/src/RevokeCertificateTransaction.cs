/*
 * Changes a certificate's revocation state on its request row: immediate or scheduled revocation,
 * hold (recorded as Revoked with the hold reason) and unhold. Each public operation finds the row
 * by serial number and calls DoNecessaryActions first, which applies any scheduled hold, unhold or
 * revocation whose time has passed, so the status checks that follow see the current state.
 * Scheduled operations only store pending dates and reasons on the row, while immediate ones set
 * the disposition, reason and timestamps directly. RevokeCertificate, immediate holds,
 * UnholdCertificate and each scheduled action that changes the row end with NotifyExitModule and a
 * logger pulse.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Web;
using System.Data.Objects;
using CertificateService.BusinessEntities;
using CertificateService.BusinessEntitiesCommon;
using CryptoPro.Configuration;
using CryptoPro.Cmc;
using PkiService.Eventing;
using WaitHandle = System.Threading.WaitHandle;

using CertificateService.BusinessLogic.Properties;
using CertificateService.BusinessLogic.DbServices;
using CryptoPro.Schedule;

namespace CertificateService.BusinessLogic
{
    public class RevokeCertificateTransaction : CertScript
    {
        /// <summary>
        /// Revokes now when revocationTime is null, otherwise schedules revocation for that time;
        /// the hold reason is not in the accepted list, so holds must go through HoldCertificate.
        /// </summary>
        public void RevokeCertificate(string serialNumber, RevocationReason reason, DateTime? revocationTime)
        {
            //допустимые значения для отзыва
            RevocationReason[] acceptableReasons = 
                {
                    RevocationReason.ACMRC_Unspecified,
                    RevocationReason.ACMRC_AffiliationChanged,
                    RevocationReason.ACMRC_CACompromise,
                    RevocationReason.ACMRC_CessationOfOperation,
                    RevocationReason.ACMRC_KeyCompromise,
                    RevocationReason.ACMRC_Superseded
                };
            if (!acceptableReasons.Contains(reason))
            {
                throw new InvalidArgumentException("Неверная причина отзыва.");
            }

            var request = Current.FindRequestByCertificate(serialNumber);
            if (request == null)
            {
                throw new InvalidArgumentException(string.Format("Сертификат с серийным номером {0} не найден.", serialNumber));
            }
            // Overdue scheduled actions are applied before the status check; for example a
            // certificate with a hold scheduled for an hour ago is held now, and so still passes
            // the check below.
            DoNecessaryActions(request);
            // Revocation is allowed from Issued or from held (Revoked with the hold reason); a
            // certificate already revoked for any other reason is rejected.
            bool reasonIsOk = request.Disposition == (int)DBDispositionId.Issued ||
                              (request.Disposition == (int)DBDispositionId.Revoked &&
                               request.RevokedReason != null && request.RevokedReason == (int)RevocationReason.ACMRC_CertificateHold);

            if (!reasonIsOk)
            {
                throw new InvalidDataException("Статус сертификата не допускает выполнения операции отзыва.");
            }
            if (revocationTime != null)
            {
                // The value is converted to UTC before comparing, so a local DateTime in the past
                // is rejected just like a UTC one.
                if (revocationTime.Value.ToUniversalTime() < DateTimeOffset.UtcNow)
                {
                    throw new InvalidDataException("Планируемое время отзыва уже прошло.");
                }
                // A revocation time at or after NotAfter is not stored and clears any earlier
                // scheduled revocation; otherwise the UTC time and reason are kept, the status is
                // left unchanged, and DoNecessaryActions applies them once the time has passed.
                if (new DateTimeOffset(revocationTime.Value.ToUniversalTime()) >= request.NotAfter)
                {
                    request.PendingRevocationDate = null;
                    request.PendingRevocationReason = null;
                }
                else
                {
                    request.PendingRevocationDate = new DateTimeOffset(revocationTime.Value.ToUniversalTime());
                    request.PendingRevocationReason = (int)reason;
                }
            }
            else
            {
                // Immediate revocation: RevokedWhen and RevokedEffectiveWhen both get the same
                // current UTC time.
                request.RevokedWhen = request.RevokedEffectiveWhen = DateTimeOffset.UtcNow;
                request.RevokedReason = (int?)reason;
                request.DBDisposition = DBDispositionId.Revoked;
                request.DispositionMessage = "Revoked by " + CurrentUser();
                // Clearing the unhold and every pending date leaves no stale schedule on the row
                // for DoNecessaryActions to apply later.
                request.UnholdWhen = null;
                request.UnholdReason = null;
                request.PendingRevocationReason = null;
                request.PendingRevocationDate = null;
                request.PendingHoldDate = null;
            }
            // The notification also runs when only a pending revocation date was stored.
            NotifyExitModule();

            string requestId = request.RequestId.ToString();
            Logger.Instance.PulseCertRevoked(requestId);
        }

        /// <summary>
        /// Holds now when holdTime is null, otherwise schedules the hold; unholdAction and
        /// unholdTime describe what happens when the hold ends (see UnholdIfNecessary: a stored
        /// UnholdReason of -1 returns the certificate to Issued, any other value revokes it).
        /// </summary>
        public void HoldCertificate(string serialNumber, DateTime? holdTime, RevocationReason? unholdAction, DateTime? unholdTime)
        {
            // Both or neither must be given, so rows written here never carry an unhold time
            // without an action, the case UnholdIfNecessary throws on.
            if ((unholdAction == null) != (unholdTime == null))
            {
                throw new InvalidArgumentException("Параметры действие при окончании приостановления и срок окончания приостановления должны быть или оба заданы, или оба не заданы.");
            }

            // Hold cannot be the action taken when a hold ends.
            if (unholdAction == RevocationReason.ACMRC_CertificateHold && unholdAction != null)
            {
                throw new InvalidArgumentException("В качестве действия при возобновлении не может быть указано приостановление.");
            }

            var request = Current.FindRequestByCertificate(serialNumber);
            if (request == null)
            {
                throw new InvalidArgumentException(string.Format("Сертификат с серийным номером {0} не найден.", serialNumber));
            }

            DoNecessaryActions(request);
            // Only an Issued certificate can be held; one already held or revoked is rejected.
            bool reasonIsOk = request.Disposition == (int)DBDispositionId.Issued;
            if (!reasonIsOk)
            {
                throw new InvalidDataException("Статус сертификата не допускает выполнения операции приостановления.");
            }
            // The unhold time must come after the hold time when a hold is scheduled, or not
            // before now when the hold is immediate; for example a hold at 10:00 with unhold at
            // 10:00 is rejected.
            var now = DateTimeOffset.UtcNow;
            //проверяем корректность даты возобновления        
            if (unholdTime != null)
            {
                if (holdTime != null)
                {
                    if (unholdTime <= holdTime)
                    {

                        throw new InvalidArgumentException("Время возобновления меньше или равно времени отзыва.");
                    }
                }
                else if (unholdTime.Value < now)
                {
                    throw new InvalidArgumentException("Время возобновления меньше настоящего.");
                }
            }

            if (holdTime != null)
            {
                // A scheduled hold must not be in the past nor later than an already scheduled
                // revocation: with revocation pending at 12:00, a hold at 13:00 is rejected and a
                // hold at 11:00 is accepted.
                if (holdTime.Value.ToUniversalTime() < now)
                {
                    throw new InvalidArgumentException("Планируемое время приостановления уже прошло.");
                }
                //проверяем, нет ли запланированного отзыва на дату более раннюю, чем дата приостановления
                if (request.PendingRevocationDate != null &&
                         request.PendingRevocationDate.Value < holdTime.Value.ToUniversalTime())
                {
                    throw new InvalidDataException("Запланирован отзыв на дату, предшествующую дате приостановления.");
                }
                // A hold time at or after NotAfter is dropped together with its unhold settings;
                // otherwise the hold and unhold are stored in UTC for DoNecessaryActions.
                if (new DateTimeOffset(holdTime.Value.ToUniversalTime()) >= request.NotAfter)
                {
                    request.PendingHoldDate = null;
                    request.UnholdWhen = null;
                    request.UnholdReason = null;
                }
                else
                {
                    request.PendingHoldDate = holdTime.Value.ToUniversalTime();
                    request.UnholdWhen = unholdTime.HasValue ? unholdTime.Value.ToUniversalTime() : (DateTimeOffset?)null;
                    request.UnholdReason = (int?)unholdAction;
                }
                // A scheduled hold returns here, skipping NotifyExitModule and the logger pulse;
                // only the pending fields changed.
                return;
            }
            else
            {
                // Immediate hold uses the current time for both timestamps; UnholdWhen and
                // UnholdReason drive the later automatic unhold or revocation.
                request.DBDisposition = DBDispositionId.Revoked;
                request.RevokedReason = (int)RevocationReason.ACMRC_CertificateHold;
                request.DispositionMessage = "Held by " + CurrentUser();
                request.RevokedWhen = now;
                request.RevokedEffectiveWhen = now;
                request.UnholdWhen = unholdTime.HasValue ? unholdTime.Value.ToUniversalTime() : (DateTimeOffset?)null;
                request.UnholdReason = (int?)unholdAction;
                request.PendingHoldDate = null;

            }
            NotifyExitModule();

            string requestId = request.RequestId.ToString();
            Logger.Instance.PulseCertRevoked(requestId);
        }

        public void UnholdCertificate(string serialNumber)
        {
            var request = Current.FindRequestByCertificate(serialNumber);
            if (request == null)
            {
                throw new InvalidArgumentException(string.Format("Сертификат с серийным номером {0} не найден.", serialNumber));
            }
            DoNecessaryActions(request);
            // Only a held certificate (Revoked with the hold reason) can be unheld.
            bool reasonIsOk = request.Disposition == (int)DBDispositionId.Revoked &&
                              request.RevokedReason != null &&
                              request.RevokedReason.Value == (int)RevocationReason.ACMRC_CertificateHold;

            if (!reasonIsOk)
            {
                throw new InvalidDataException("Статус сертификата не допускает выполнения операции возобновления.");
            }
            request.DBDisposition = DBDispositionId.Issued;
            // -1 is the same value UnholdIfNecessary leaves in RevokedReason when an automatic
            // unhold returns a certificate to Issued.
            request.RevokedReason = -1;
            request.DispositionMessage = "Unheld by " + CurrentUser();
            // Both timestamps record the moment of unholding; pending revocation and hold dates
            // stay on the row.
            request.RevokedWhen = request.RevokedEffectiveWhen = DateTimeOffset.UtcNow;
            request.UnholdReason = null;
            request.UnholdWhen = null;
            NotifyExitModule();

            string requestId = request.RequestId.ToString();
            Logger.Instance.PulseDNCertUnrevoked(requestId);
        }

        private delegate void DoAction(Request row);

        /// <summary>
        /// One due scheduled action together with its due time, used for sorting.
        /// </summary>
        private class NecessaryAction
        {
            public DateTimeOffset ActionTime { get; set; }
            public DoAction Action { get; set; }
        }

        /// <summary>
        /// Collects the scheduled actions that are due; maxDate is the cutoff, the current time
        /// when built by DoNecessaryActions.
        /// </summary>
        private class NecessaryActionsList : List<NecessaryAction>
        {
            private DateTimeOffset maxDate;

            internal NecessaryActionsList(DateTimeOffset maxDate)
            {
                this.maxDate = maxDate;
            }

            /// <summary>
            /// Null times and times equal to or later than maxDate are skipped, so only actions
            /// whose moment has strictly passed are kept.
            /// </summary>
            internal void AddToList(DateTimeOffset? actionTime, DoAction action)
            {
                if ((actionTime != null)
                    &&
                    (actionTime.Value < this.maxDate))
                {
                    this.Add(new NecessaryAction { Action = action, ActionTime = actionTime.Value });
                }
            }

            /// <summary>
            /// Runs the actions in list order against the same row; DoNecessaryActions sorts the
            /// list before calling this.
            /// </summary>
            internal void Execute(Request row)
            {
                foreach (var necessaryAction in this)
                {
                    necessaryAction.Action(row);
                }
            }
        }

        /// <summary>
        /// Applies overdue unhold, revocation and hold in the order of their due times, so the row
        /// ends as if each had run on time. Example: PendingHoldDate 08:00, UnholdWhen 09:00 with
        /// UnholdReason -1, now 10:00: hold runs, then unhold, ending Issued with
        /// RevokedEffectiveWhen 09:00. A held certificate with PendingRevocationDate 09:00 and
        /// UnholdWhen 10:00 is revoked first, and the unhold then finds no hold and does nothing.
        /// </summary>
        public void DoNecessaryActions(CertificateService.BusinessEntities.Request row)
        {
            // Now is taken once so every scheduled time is judged against the same cutoff.
            NecessaryActionsList actionsList = new NecessaryActionsList(DateTimeOffset.UtcNow);
            actionsList.AddToList(row.UnholdWhen, new DoAction(this.UnholdIfNecessary));
            actionsList.AddToList(row.PendingRevocationDate, new DoAction(this.RevokeIfNecessary));
            actionsList.AddToList(row.PendingHoldDate, new DoAction(this.HoldIfNecessary));
            actionsList.Sort(delegate(NecessaryAction na1, NecessaryAction na2) {
                return na1.ActionTime.CompareTo(na2.ActionTime);
            });
            actionsList.Execute(row);
        }

        private static string CurrentUser()
        {
            // The thread principal's name is used; when it is null or empty, the name of the
            // Windows identity of the running process is used instead.
            string s = Thread.CurrentPrincipal.Identity.Name;
            if (String.IsNullOrEmpty(s))
            {
                s = WindowsIdentity.GetCurrent().Name;
            }

            return s;
        }

        /// <summary>
        /// Отсылает контексту информацию о том, что база требует перечитать список отозванных или новых сертификатов
        /// </summary>
        private void NotifyExitModule()
        {
            // Builds a policy from the authority's properties and notifies the exit modules
            // initialized from the current navigator with both the issued and the denied events.
            AuthorityProperties authConfig = new AuthorityProperties(this.Current, 0);
            CertServerPolicy policy = new CertServerPolicy(authConfig);
            using (ModuleManager manager = new ModuleManager())
            {
                manager.InitializeExits(this.Current.Navigator);
                ServerExitDecorator wrappedPolicy = new ServerExitDecorator(policy);
                manager.ExitNotify(wrappedPolicy, ExitModuleEvents.CertIssued | ExitModuleEvents.CertDenied);
            }
        }

        /// <summary>
        /// Если время отзыва уже наступило - выводит сертификат из состояния приостановления
        /// </summary>
        /// <param name="row">Строка таблицы в базе данных</param>
        /// <remarks>
        /// Должна вызываться перед другими. В противном случае, когда подошло бы время отзыва, сертификат  
        /// оказался бы не приостановленным в промежуток времени между приостановлением и отзывом
        /// </remarks>
        private void UnholdIfNecessary(Request row)
        {
            // Acts only on a held certificate; in any other state the unhold time is ignored, for
            // example after an earlier action in the same run revoked it for another reason.
            DBDispositionId disposition = (DBDispositionId)row.Disposition;
            RevocationReason? revReason =
                row.RevokedReason == null ? (RevocationReason?)null : (RevocationReason?)row.RevokedReason.Value;
            if (disposition == DBDispositionId.Revoked &&
                revReason != null && revReason == RevocationReason.ACMRC_CertificateHold)
            {
                //сертификат приостановлен
                if (row.UnholdReason == null)
                {
                    throw new InvalidOperationException("Задано время окончания приостановления, но не задано действие при возобновлении.");
                }
                // An UnholdReason of -1 returns the certificate to Issued; any other value revokes
                // it for that reason and cancels a pending revocation.
                if (row.UnholdReason.Value == -1)
                {
                    row.DBDisposition = DBDispositionId.Issued;
                    row.DispositionMessage = "Automatically unheld after hold";
                    // The effective time is the scheduled unhold time rather than now, while
                    // RevokedWhen below records when the change was applied.
                    row.RevokedEffectiveWhen = row.UnholdWhen;
                }
                else
                {
                    row.DBDisposition = DBDispositionId.Revoked;
                    row.DispositionMessage = "Automatically revoked after hold";
                    row.RevokedEffectiveWhen = row.UnholdWhen;
                    row.PendingRevocationReason = null;
                    row.PendingRevocationDate = null;
                }

                // RevokedReason takes the unhold action, so an automatically unheld certificate
                // ends with -1.
                row.RevokedReason = row.UnholdReason;
                row.RevokedWhen = DateTimeOffset.UtcNow;
                row.UnholdWhen = null;
                row.UnholdReason = null;

                // The authority and certificate-name references are loaded if not yet loaded,
                // before notifying and logging.
                if (!row.AuthorityReference.IsLoaded)
                {
                    row.AuthorityReference.Load();
                }
                NotifyExitModule();

                string requestId = row.RequestId.ToString();

                if (!row.CertificateNameReference.IsLoaded)
                {
                    row.CertificateNameReference.Load();
                }
                Logger.Instance.PulseDNCertUnrevoked(requestId);

            }
        }
        /// <summary>
        /// Если время отзыва уже наступило - выполняет отзыв сертификата
        /// </summary>
        /// <param name="row">Строка таблицы в базе данных</param>
        /// <remarks>
        /// Должна вызываться после UnholdIfNecessary, в противном случае сертификат был бы отозван, а затем далее
        /// возобновлен с неправильной причиной отзыва.
        /// </remarks>
        private void RevokeIfNecessary(Request row)
        {
            // Returns early only for a certificate already revoked for a reason other than hold;
            // Issued and held certificates are revoked.
            bool alreadyRevoked = 
                row.Disposition == (int)DBDispositionId.Revoked &&
                row.RevokedReason != null && row.RevokedReason.Value != (int)RevocationReason.ACMRC_CertificateHold;

            if (alreadyRevoked)
            {
                return;
            }
            row.DBDisposition = DBDispositionId.Revoked;
            row.RevokedWhen = DateTimeOffset.UtcNow;
            // The effective time is the scheduled date; with no stored reason the revocation is
            // recorded as Unspecified.
            row.RevokedEffectiveWhen = row.PendingRevocationDate;
            row.RevokedReason = row.PendingRevocationReason == null ? (int)RevocationReason.ACMRC_Unspecified : row.PendingRevocationReason.Value;
            row.DispositionMessage = "revoked when time has come";
            // All schedule fields are cleared; a hold or unhold still due later in the same run
            // then does nothing, since HoldIfNecessary needs an Issued certificate and
            // UnholdIfNecessary a held one.
            row.UnholdWhen = row.PendingHoldDate = row.PendingRevocationDate = null;
            row.UnholdReason = row.PendingRevocationReason = null;

            if (!row.AuthorityReference.IsLoaded)
            {
                row.AuthorityReference.Load();
            }
            NotifyExitModule();

            string requestId = row.RequestId.ToString();

            if (!row.CertificateNameReference.IsLoaded)
            {
                row.CertificateNameReference.Load();
            }
            Logger.Instance.PulseCertRevoked(requestId);

        }

        /// <summary>
        /// Если время приостановления наступило, приостанавливает сертификат
        /// </summary>
        /// <param name="row">Строка таблицы в базе данных</param>
        /// <remarks>
        /// Должна вызываться после других, в противном случае сертификат мог бы быть сначала возобновлён, а затем
        /// снова приостановлен
        /// </remarks>
        private void HoldIfNecessary(Request row)
        {
            // Only an Issued certificate is held, so one revoked earlier in the same run stays
            // revoked.
            if (row.DBDisposition != DBDispositionId.Issued)
            {
                return;
            }
            row.DBDisposition = DBDispositionId.Revoked;
            row.RevokedWhen = DateTimeOffset.UtcNow;
            // UnholdWhen and UnholdReason are kept, so an unhold due later in the sorted list can
            // still end this hold.
            row.RevokedEffectiveWhen = row.PendingHoldDate;
            row.RevokedReason = (int)RevocationReason.ACMRC_CertificateHold;
            row.DispositionMessage = "held when time has come";
            row.PendingHoldDate = null;

            if (!row.AuthorityReference.IsLoaded)
            {
                row.AuthorityReference.Load();
            }
            NotifyExitModule();

            string requestId = row.RequestId.ToString();
            if (!row.CertificateNameReference.IsLoaded)
            {
                row.CertificateNameReference.Load();
            }
            Logger.Instance.PulseCertRevoked(requestId);
        }
    }
}
