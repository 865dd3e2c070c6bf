using System.Collections.Generic;

namespace pc2.Localization.Languages;

/// <summary>
/// 日语语言资源
/// </summary>
public static class Japanese
{
    /// <summary>
    /// Japanese string table with the same keys as the English one. Keep {0} placeholders intact
    /// in translated text.
    /// </summary>
    public static Dictionary<string, string> Strings { get; } = new()
    {
        // NavBar
        { "DeviceList", "デバイス一覧" },
        { "AddDevice", "デバイスを追加" },
        { "Settings", "設定" },
        { "Back", "戻る" },

        // Tray
        { "TrayShow", "メインウィンドウを表示" },
        { "TrayExit", "終了" },

        // Main
        { "SelectDevice", "左のデバイスを選択してください" },
        { "AddDeviceHint", "デバイスを追加してください" },

        // Settings
        { "Language", "言語" },
        { "Theme", "テーマ" },
        { "AutoStart", "起動時に自動起動" },
        { "AutoStartDesc", "Windows ログイン後に自動で実行" },
        { "DeveloperMode", "開発者モード" },
        { "About", "このアプリについて" },
        { "SoftwareVersion", "ソフトウェアバージョン" },
        { "CheckUpdate", "更新を確認" },
        { "UpToDate", "最新バージョンです" },
        { "UpdateFound", "新しいバージョン {0} が見つかりました。ダウンロードしますか？" },
        { "UpdateRequired", "バージョン {0} への更新が必要です。現在のバージョンが古いか、重要な修正が含まれています。更新してからご利用ください。" },
        { "ReleaseNotes", "更新内容：" },
        { "UpdateFailed", "更新の確認に失敗しました。ネットワーク接続を確認して、もう一度お試しください。" },

        // Device
        { "Clear", "クリア" },
        { "ZeroGauge", "ゼロ" },
        { "ZeroGaugeHint", "左右の針をゼロ目盛りに戻す" },
        { "GaugeSpeed", "メーター速度" },
        { "GaugeSpeedFast", "速い" },
        { "GaugeSpeedSlow", "遅い" },
        { "NeedleRotate", "針微調整" },
        { "NeedleRotateHint", "クリックごとに 5° 回転；左=B 表、右=A 表" },
        { "Clockwise", "時計回り" },
        { "CounterClockwise", "反時計回り" },

        // AddDeviceWizardView
        { "WizardStep1", "デバイスモデルを選択" },
        { "WizardStep2", "接続シリアルポートを選択" },
        { "WizardStep3", "デバイス情報" },
        { "ModelHint", "接続するデバイスモデルを選択してください：" },
        { "ModelN1Desc", "2026年" },
        { "ModelN2Desc", "拡張タイプ" },
        { "PortHint", "接続ポートを選択または入力してください：" },
        { "Next", "次へ" },
        { "Prev", "戻る" },
        { "Finish", "完了" },
        { "Cancel", "キャンセル" },
        { "SelectModelFirst", "デバイスモデルを選択してください" },
        { "N2Placeholder", "このモデルに追加設定はありません" },

        // DeviceN1DetailView
        { "ServiceControl", "計器制御" },
        { "GaugeSelect", "ゲージ選択" },
        { "GaugeSelectPlaceholder", "ゲージ選択機能は開発中です" },
        { "GaugeCpuUsage", "CPU 使用率" },
        { "GaugeRamUsage", "RAM 使用率" },
        { "GaugeGpuUsage", "GPU{0} 使用率" },
        { "GaugeGpuTemp", "GPU{0} 温度" },
        { "DeviceInfo", "デバイス情報" },
        { "Run", "実行" },
        { "Stop", "停止" },
        { "ConnectStatus", "接続状態：" },
        { "Connected", "接続済み" },
        { "Disconnected", "未接続" },
        { "EnableMeter", "メーターを有効化" },
        { "LightControl", "ライト制御" },
        { "LightFace", "文字盤エリア" },
        { "LightNeedle", "針エリア" },
        { "LightLogo", "ロゴエリア" },
        { "BootLightMode", "ライト点灯方式" },
        { "LightModeAll", "同時点灯" },
        { "LightModeZones", "ゾーン点灯" },
        { "FirmwareUpgrade", "ファームウェア更新" },
        { "FirmwareVersionLow", "デバイスのファームウェアが古すぎます（v{0}）。ファームウェアを更新してからご利用ください。" },
        { "FirmwareVersionUnknown", "デバイスのファームウェアが古くなっています（バージョン未報告）。ファームウェアを更新してからご利用ください。" },
        { "GotIt", "了解" },
        { "SelectFirmware", "ファームウェアを選択" },
        { "StartUpgrade", "アップグレード開始" },
        { "NoFirmware", "ファームウェア未選択" },
        { "Connect", "接続" },
        { "Disconnect", "切断" },
        { "ConnectFailed", "接続に失敗しました。シリアルポートを確認してください" },
        { "Restart", "デバイスを再起動" },
        { "DeviceName", "デバイス名" },
        { "DeviceAddress", "デバイスアドレス" },
        { "SerialPort", "シリアルポート" },
        { "NoSerialPort", "利用可能なシリアルポートが見つかりません。デバイスを接続して再試行してください" },
        { "RefreshSerialPorts", "シリアルポートを更新" },
        { "DeviceType", "デバイスモデル" },
        { "GaugeCalibration", "ポインタ校正" },
        { "HighUsageWarning", "高使用率警告" },
        { "BreathTime", "呼吸灯点滅時間" },
        { "BreathCount", "呼吸灯点滅回数" },
        { "Warn", "警告" },
        { "CPU", "CPU" },
        { "CpuTime", "占有時間" },
        { "CpuUsage", "使用量" },
        { "Memory", "メモリ" },
        { "GPU", "GPU" },
        { "GpuTime", "占有時間" },
        { "GpuUsage", "使用量" },
        { "MemTime", "占有時間" },
        { "MemUsage", "使用量" },
        { "CalibrateLeft", "左メーターを校正" },
        { "CalibrateRight", "右メーターを校正" },
        { "Calibrate", "校正" },
        { "CalibPlaceholder", "校正機能は開発中です" },
        { "CalibInitHint", "右のボタンをクリックし、ポインタが初期位置に戻るのを待ってください" },
        { "CalibInit", "初期化" },
        { "CalibAdjustHint", "ポインタをゼロ目盛りに合わせてください" },
        { "CalibDoneHint", "校正完了、ダイアログを閉じてください" },
        { "Close", "閉じる" },
        { "Notes", "メモ" },
        { "DeleteDevice", "デバイスを削除" },
        { "DeleteConfirm", "デバイスを削除してもよろしいですか" },
    };
}
