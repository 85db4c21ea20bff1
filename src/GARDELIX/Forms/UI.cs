using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using GARDELIX.CryptoProviders.Common;
using GARDELIX.Data;
using GARDELIX.Passwords;
using GARDELIX.Tokens;

namespace GARDELIX.Forms
{
    /// <summary>
    /// Диалоги с пользователем. Каждый выполняется в потоке интерфейса; результат null означает
    /// успех, иначе возвращается текст отказа или тайм-аута.
    /// </summary>
    static class UI
    {
        /// <summary>
        /// Пачки асинхронного подписания, на которые пользователь уже дал согласие.
        /// </summary>
        private static readonly HashSet<string> approvedBatches = new HashSet<string>();

        /// <summary>
        /// Creates and shows the form on the UI thread and maps its result: OK gives null, the
        /// deadline (Abort) gives the timeout text, anything else the refusal text.
        /// </summary>
        private static string ShowDialog<T>(Func<T> create, string refusal, Action<T> accepted = null) where T : Form
        {
            string result = null;
            NativeMessagingHost.InvokeOnUIThread(new MethodInvoker(() =>
            {
                using (T form = create())
                {
                    DialogResult dr = form.ShowDialog();
                    if (dr == DialogResult.OK)
                    {
                        accepted?.Invoke(form);
                    }
                    else
                    {
                        result = dr == DialogResult.Abort ? Shared.STR_USER_TIMEOUT : refusal;
                    }
                }
            }));
            return result;
        }

        public static string GetPassword(string caption, string text, DateTime deadline, out MaskedBuffer password, bool newPassword = false, bool hardware = false)
        {
            MaskedBuffer entered = null;
            string result = ShowDialog(() => new PasswordForm(caption, text, newPassword, hardware, deadline),
                Shared.STR_USER_REFUSED_PASSWORD, form => entered = form.Password.Copy());
            password = entered;
            return result;
        }

        /// <summary>
        /// True at once when the medium is there; otherwise asks to insert it until it is found or
        /// the user gives up.
        /// </summary>
        public static bool MediaPresent(KeyInstance key, DateTime deadline)
        {
            while (!key.CryptoProvider.CheckCryptoContainerAvailable(key.Context))
            {
                string text = $"Подключите ключевой носитель ключа \"{key.Container.UserName}\" и нажмите \"ОК\"";
                if (ShowDialog(() => new ChoiceForm("Ключевой носитель", text, Properties.Resources.insert_64, null, deadline), Shared.STR_USER_REFUSED_TO_SELECT) != null)
                {
                    return false;
                }
            }
            return true;
        }

        public static string SelectCryptoProvider(List<string> aliases, DateTime deadline, out CryptoProviderType type)
        {
            List<CryptoProviderType> types = aliases
                .Where(a => CryptoRegistry.Aliases.ContainsKey(a) && CryptoRegistry.CryptoProviders.ContainsKey(CryptoRegistry.Aliases[a]))
                .Select(a => CryptoRegistry.Aliases[a]).Distinct().ToList();
            List<string> names = types.Select(t => CryptoRegistry.CryptoProviders[t].Name).ToList();
            CryptoProviderType selected = CryptoProviderType.Unknown;
            string result = ShowDialog(() => new ChoiceForm("Выбор криптопровайдера", "Выберите средство электронной подписи", Properties.Resources.crosskey_64, names, deadline),
                Shared.STR_USER_REFUSED_TO_SELECT, form => selected = types[form.SelectedIndex]);
            type = selected;
            return result;
        }

        /// <summary>
        /// Hardware providers choose among the plugged tokens of that type; disk keys choose a
        /// folder.
        /// </summary>
        public static string SelectDevice(CryptoProviderType type, DateTime deadline, out string location, out PhysicalToken token)
        {
            location = null;
            token = null;
            if (!CryptoRegistry.CryptoProviders[type].Hardware)
            {
                location = BrowseForFolder(Shared.GetAppPath(), "Выбор носителя", "Выберите носитель для хранения ключа ЭП");
                return location == null ? Shared.STR_USER_REFUSED_TO_SELECT : null;
            }
            List<PhysicalToken> tokens = NativeMessagingHost.tokenManager.PluggedTokens.Where(t => t.Class == type).ToList();
            PhysicalToken selected = null;
            string result = ShowDialog(() => new ChoiceForm("Выбор токена", "Выберите токен для хранения ключа ЭП", Properties.Resources.token_64, tokens.Select(t => t.Serial).ToList(), deadline),
                Shared.STR_USER_REFUSED_TO_SELECT, form => selected = tokens[form.SelectedIndex]);
            token = selected;
            return result;
        }

        /// <summary>
        /// Documents of one async batch share a single consent, kept until EndAsyncBatch.
        /// </summary>
        public static string ShowPreview(DataToSign data)
        {
            lock (approvedBatches)
            {
                if (data.BatchId != null && approvedBatches.Contains(data.BatchId))
                {
                    return null;
                }
            }
            return ShowDialog(() => new PreviewForm(data), Shared.STR_USER_REFUSED_TO_SIGN, form =>
            {
                if (data.BatchId != null)
                {
                    lock (approvedBatches)
                    {
                        approvedBatches.Add(data.BatchId);
                    }
                }
            });
        }

        public static void EndAsyncBatch(string batchId)
        {
            lock (approvedBatches)
            {
                approvedBatches.Remove(batchId);
            }
        }

        /// <summary>
        /// Returns the chosen folder, or null when the user cancels.
        /// </summary>
        public static string BrowseForFolder(string initialDir, string title, string text)
        {
            string path = null;
            NativeMessagingHost.InvokeOnUIThread(new MethodInvoker(() =>
            {
                BrowseForFolderDialog dialog = new BrowseForFolderDialog(initialDir, title, text);
                if (dialog.ShowDialog() == DialogResult.OK)
                {
                    path = dialog.SelectedPath;
                }
            }));
            return path;
        }
    }
}
