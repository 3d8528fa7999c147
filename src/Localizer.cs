/*
 * Stores every user-facing string as a pair of Portuguese and Chinese texts under a short key, and
 * returns the one that matches a single process-wide language setting. Callers assign Current,
 * then ask Translate or Format for a key. Both read the same volatile field, so a language switch
 * applies to the next lookup without rebuilding anything. TranslateIn ignores that field and takes
 * the language as an argument, so code can fetch text in either language without changing what the
 * rest of the interface uses. A key that is missing from the table comes back unchanged instead of
 * raising an error.
 */
using System.Collections.Generic;

namespace BluetoothReceiver
{
    /// <summary>
    /// The lookups only test for Chinese. Any other value, including an out-of-range cast, yields
    /// the Portuguese text.
    /// </summary>
    public enum UiLanguage { Portuguese, Chinese }

    /// <summary>
    /// Interface bilingue (português por defeito).
    /// Textos {0},{1}... são valores do sistema (nomes/ficheiros) mantidos iguais.
    /// </summary>
    public static class Localizer
    {
        /// <summary>
        /// Translate and Format read this setting on every call. Setting it does not alter strings
        /// already returned, so text already on screen stays in the old language until it is
        /// fetched again.
        /// </summary>
        public static UiLanguage Current
        {
            // Returns the volatile field directly; there is no caching or extra state.
            get => _current;
            // No validation takes place, so any enum value is stored as given and later treated as
            // Portuguese unless it equals Chinese.
            set => _current = value;
        }

        /// <summary>
        /// Declared volatile so that a change made on one thread is seen by lookups running on
        /// other threads. Portuguese is the language until something assigns Current.
        /// </summary>
        private static volatile UiLanguage _current = UiLanguage.Portuguese;

        // chave => (português, chinês)
        private static readonly Dictionary<string, (string Pt, string Zh)> Texts =
            new Dictionary<string, (string, string)>
        {
            // These entries use the indexer form of the collection initializer, so a repeated key
            // silently overwrites the earlier pair instead of throwing. Keys are matched
            // case-sensitively with the default string comparer. The table is filled once in the
            // static initializer and is only read afterwards. Texts that contain {0}, {1} and so
            // on must be fetched through Format with enough arguments; for example, "row.progress"
            // needs three.
            ["app.title"]        = ("PELMEMEX Receção de Ficheiros Bluetooth", "PELMEMEX 蓝牙文件接收"),
            ["grp.switch"]       = ("Estado da receção", "接收状态"),
            ["state.running"]    = ("● A receber", "● 接收中"),
            ["state.starting"]   = ("● A iniciar…", "● 正在启动…"),
            ["state.stopped"]    = ("● Receção não iniciada", "● 接收未启动"),
            ["btn.retry"]        = ("Tentar novamente", "重试"),
            ["svc.on"]           = ("Serviço: ativo — este PC está visível e pode receber ficheiros", "接收服务：已开启，本机对外可见，其他设备可直接发送文件"),
            ["svc.off"]          = ("Serviço: inativo", "接收服务：未开启"),
            ["radio.on"]         = ("Bluetooth do sistema: ligado", "系统蓝牙：已打开"),
            ["radio.off"]        = ("Bluetooth do sistema: desligado", "系统蓝牙：已关闭"),
            ["radio.none"]       = ("Bluetooth do sistema: adaptador não encontrado", "系统蓝牙：未检测到适配器"),
            ["lang.label"]       = ("Idioma / 语言:", "语言 / Idioma:"),
            ["lang.name"]        = ("Português", "中文"),
            ["grp.settings"]     = ("Definições de receção", "接收设置"),
            ["lbl.dir"]          = ("Pasta de destino:", "保存路径："),
            ["btn.browse"]       = ("Procurar…", "浏览…"),
            ["btn.opendir"]      = ("Abrir pasta", "打开文件夹"),
            ["lbl.formats"]      = ("Formatos aceites:", "接收格式："),
            ["chk.images"]       = ("Imagens (jpg/png/bmp/gif/webp/heic/tif)", "图片 (jpg/png/bmp/gif/webp/heic/tif)"),
            ["chk.pdf"]          = ("PDF", "PDF"),
            ["lbl.other"]        = ("Outros:", "其他："),
            ["btn.autorun.on"]   = ("Arranque com o Windows: ATIVO ✔", "开机自启动：已开启 ✔"),
            ["btn.autorun.off"]  = ("Arranque com o Windows: inativo", "开机自启动：未开启"),
            ["tip.autorun"]      = ("Ao iniciar o Windows, o programa abre minimizado e começa a receber automaticamente.", "开机后程序自动运行（最小化），并自动开启蓝牙接收。"),
            ["log.autorun.on"]   = ("Arranque automático com o Windows ativado", "已设置开机自启动"),
            ["log.autorun.off"]  = ("Arranque automático com o Windows desativado", "已取消开机自启动"),
            ["log.autorun.boot"] = ("Programa iniciado automaticamente com o Windows", "程序随系统开机自动启动"),
            ["msg.autorunfail"]  = ("Não foi possível alterar o arranque automático: {0}", "设置开机自启动失败：{0}"),
            ["btn.shortcut"]     = ("Criar atalho no ambiente de trabalho", "添加桌面快捷方式"),
            ["tip.shortcut"]     = ("Cria um ícone do programa no ambiente de trabalho", "在桌面创建本程序的快捷方式图标"),
            ["msg.shortcut.ok"]  = ("Atalho criado no ambiente de trabalho:\n{0}", "已在桌面创建快捷方式：\n{0}"),
            ["msg.shortcut.fail"]= ("Não foi possível criar o atalho: {0}", "创建快捷方式失败：{0}"),
            ["log.shortcut"]     = ("Atalho criado: {0}", "已创建桌面快捷方式：{0}"),
            ["lbl.btname"]       = ("Nome Bluetooth:", "蓝牙名称："),
            ["btn.savename"]     = ("Guardar nome", "保存名称"),
            ["lbl.btaddr"]       = ("Endereço: {0}", "地址：{0}"),
            ["tip.btname"]       = ("Nome que os telemóveis veem ao procurar dispositivos Bluetooth", "手机搜索蓝牙时看到的本电脑名称"),
            ["msg.confirm"]      = ("Confirmar", "确认"),
            ["msg.name.empty"]   = ("O nome não pode estar vazio.", "名称不能为空。"),
            ["msg.name.toolong"] = ("O nome é demasiado longo (máx. {0} bytes).", "名称太长（最多 {0} 字节）。"),
            ["msg.name.same"]    = ("O nome não foi alterado.", "名称没有变化。"),
            ["msg.name.confirm"] = ("Alterar o nome Bluetooth para \"{0}\"?\n\nSão necessárias permissões de administrador. O adaptador Bluetooth será reiniciado e as transferências em curso serão interrompidas.", "将蓝牙名称改为“{0}”？\n\n需要管理员权限，蓝牙适配器会重启，正在进行的传输会中断。"),
            ["msg.name.ok"]      = ("Nome Bluetooth alterado para \"{0}\".", "蓝牙名称已改为“{0}”。"),
            ["msg.name.reboot"]  = ("O nome foi guardado. Reinicie o computador para que o novo nome fique visível.", "名称已保存，需要重启电脑后新名称才会生效。"),
            ["msg.name.notapplied"] = ("O nome foi guardado, mas o adaptador continua a mostrar \"{0}\".\nAlguns controladores não suportam esta alteração: reinicie o computador ou altere o nome do PC em Definições do Windows → Sistema → Acerca de.", "名称已写入，但适配器仍显示“{0}”。\n部分蓝牙驱动不支持此方式：请重启电脑，或在 Windows 设置 → 系统 → 系统信息 中修改电脑名称。"),
            ["msg.name.fail"]    = ("Não foi possível alterar o nome (código {0}).", "修改名称失败（代码 {0}）。"),
            ["msg.name.cancelled"] = ("Operação cancelada (sem permissões de administrador).", "已取消（未获得管理员权限）。"),
            ["log.name.changed"] = ("Nome Bluetooth: {0} → {1}", "蓝牙名称：{0} → {1}"),
            ["dlg.dir"]          = ("Escolha a pasta onde guardar os ficheiros recebidos", "选择接收文件的保存位置"),
            ["grp.transfers"]    = ("Transferências em curso (uma linha por dispositivo)", "当前传输（每台设备一行）"),
            ["transfers.idle"]   = ("Nenhuma transferência em curso", "暂无传输"),
            ["row.waiting"]      = ("Ligado, a aguardar ficheiro…", "已连接，等待文件…"),
            ["row.progress"]     = ("{0}   {1} / {2}", "{0}   {1} / {2}"),
            ["row.progress.nototal"] = ("{0}   {1} recebidos", "{0}   已接收 {1}"),
            ["row.done"]         = ("✔ Concluído: {0}  (total {1} ficheiro(s))", "✔ 已完成：{0}（共 {1} 个文件）"),
            ["row.rejected"]     = ("✘ Rejeitado: {0}", "✘ 已拒绝：{0}"),
            ["row.failed"]       = ("✘ Falhou: {0}", "✘ 失败：{0}"),
            ["row.disconnected"] = ("Desligado", "已断开"),
            ["col.time"]         = ("Hora", "时间"),
            ["col.device"]       = ("Dispositivo", "设备"),
            ["col.file"]         = ("Nome do ficheiro", "文件名"),
            ["col.size"]         = ("Tamanho", "大小"),
            ["col.status"]       = ("Estado", "状态"),
            ["status.saved"]     = ("✔ Guardado", "✔ 已保存"),
            ["status.rejected"]  = ("✘ Rejeitado ({0})", "✘ 已拒绝（{0}）"),
            ["status.failed"]    = ("✘ Falhou ({0})", "✘ 失败（{0}）"),
            ["menu.open"]        = ("Abrir ficheiro", "打开文件"),
            ["menu.show"]        = ("Mostrar na pasta", "在文件夹中显示"),
            ["menu.clear"]       = ("Limpar lista", "清空列表"),
            ["reason.format"]    = ("formato não permitido", "格式不允许"),
            ["reason.cancelled"] = ("cancelado pelo remetente", "发送方已取消"),
            ["reason.interrupted"]= ("ligação interrompida, ficheiro incompleto", "连接中断，文件不完整"),
            ["reason.nowrite"]   = ("não foi possível escrever na pasta", "无法写入保存目录"),
            ["reason.error"]     = ("erro: {0}", "错误：{0}"),
            ["log.started"]      = ("Serviço OBEX iniciado, a aguardar ficheiros…", "OBEX 接收服务已启动，等待设备发送文件…"),
            ["log.stopped"]      = ("Serviço OBEX parado", "OBEX 接收服务已停止"),
            ["log.connected"]    = ("Dispositivo ligado: {0}", "设备已连接：{0}"),
            ["log.disconnected"] = ("Dispositivo desligado: {0}", "设备已断开：{0}"),
            ["log.error"]        = ("Erro ao processar {0}: {1}", "处理 {0} 时出错：{1}"),
            ["log.rejected"]     = ("Ficheiro de {0} rejeitado: {1} (formato não permitido)", "已拒绝 {0} 发送的文件：{1}（格式不在允许范围）"),
            ["log.begin"]        = ("A receber: {0} (de {1})", "开始接收：{0}（来自 {1}）"),
            ["log.createfail"]   = ("Não foi possível criar o ficheiro: {0}", "无法创建文件：{0}"),
            ["log.done"]         = ("Receção concluída: {0}", "接收完成：{0}"),
            ["log.noadapter"]    = ("Adaptador Bluetooth não encontrado ou sem permissão.", "未检测到蓝牙适配器，或没有访问蓝牙的权限。"),
            ["log.turningon"]    = ("A ligar o Bluetooth do sistema…", "正在打开系统蓝牙…"),
            ["log.discfail"]     = ("Aviso: não foi possível tornar o PC visível; ative-o nas definições de Bluetooth do Windows.", "警告：设置“可被发现”失败，可在 Windows 蓝牙设置中手动开启。"),
            ["log.startfail"]    = ("Falha ao iniciar o serviço (tentativa {0}): {1}", "启动接收服务失败（第 {0} 次）：{1}"),
            ["msg.info"]         = ("Informação", "提示"),
            ["msg.error"]        = ("Erro", "错误"),
            ["msg.noformat"]     = ("Selecione pelo menos um formato (imagens ou PDF).", "请至少选择一种接收格式（图片或 PDF）。"),
            ["msg.noadapter"]    = ("Adaptador Bluetooth não encontrado.", "未检测到蓝牙适配器。"),
            ["msg.radiofail"]    = ("Não foi possível ligar o Bluetooth. Ligue-o manualmente nas definições do Windows e tente novamente.", "无法打开蓝牙，请在 Windows 设置中手动打开后重试。"),
            ["msg.startfail"]    = ("Falha ao iniciar o serviço de receção.\n\nVerifique:\n1. O Bluetooth está ligado;\n2. A janela \"Receber ficheiros por Bluetooth\" do Windows está fechada (usa o mesmo serviço).\n\n{0}", "启动接收服务失败。\n\n请确认：\n1. 蓝牙已打开；\n2. Windows 自带的“通过蓝牙接收文件”窗口已关闭（它会占用同一服务）。\n\n{0}"),
            ["msg.baddir"]       = ("Pasta de destino inválida: {0}", "保存路径无效：{0}"),
            ["unknown.device"]   = ("Dispositivo desconhecido", "未知设备"),
        };

        /// <summary>
        /// Resolves a key against the current language. For example, with Current set to Chinese,
        /// "btn.retry" returns "重试", and with Portuguese it returns "Tentar novamente".
        /// </summary>
        public static string Translate(string key)
        {
            // _current is read exactly once in this expression, so a concurrent language switch
            // cannot mix the two languages within one lookup. A null key makes TryGetValue throw
            // ArgumentNullException.
            if (Texts.TryGetValue(key, out var v))
                return _current == UiLanguage.Chinese ? v.Zh : v.Pt;
            // An unknown key falls back to the key text itself. A misspelled key such as
            // "btn.retyr" therefore appears on screen as that literal text rather than stopping
            // the program.
            return key;
        }

        /// <summary>
        /// Translates first, then fills the placeholders. In Portuguese, Format("lbl.btaddr",
        /// "AA:BB") yields "Endereço: AA:BB". If a text uses an index that has no matching
        /// argument, string.Format throws FormatException. A missing key is itself used as the
        /// format string, so any braces in it would also be parsed.
        /// </summary>
        public static string Format(string key, params object[] args) => string.Format(Translate(key), args);

        /// <summary>Texto num idioma específico sem mudar o atual.</summary>
        public static string TranslateIn(string key, UiLanguage lang)
        {
            // Performs the same lookup as Translate, but the lang argument chooses the language
            // and _current is neither read nor changed. For example, TranslateIn("lang.name",
            // UiLanguage.Chinese) returns "中文" while the interface stays in Portuguese.
            if (Texts.TryGetValue(key, out var v))
                return lang == UiLanguage.Chinese ? v.Zh : v.Pt;
            // A missing key returns the key unchanged, the same fallback as Translate, so both
            // methods behave alike for unknown keys.
            return key;
        }
    }
}
