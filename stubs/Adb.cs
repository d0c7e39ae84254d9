/*
 * Stand-in for adb.exe (the Android Debug Bridge) and the phones behind it, for PhoneStage on
 * Linux. A phone is a device this machine lacks: the phones are lines of a text file (the
 * variable ADB_PHONES, else phones.txt beside this program; see that file for its fields), and
 * what pair, connect and install change is kept in that file's ".state" file, so later calls see
 * it. It answers the command lines that src/AndroidPairing.cs sends, in the formats it reads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace PhoneStage.StandIns
{
    static class Adb
    {
        sealed class Phone
        {
            public string Serial, Model, Link, State, Ip, PairingPort, ConnectPort, Code, Guid;
            public string Address { get { return Ip + ":" + ConnectPort; } }
            /// <summary>The serial that adb shows for the phone: a Wi-Fi phone's is its connect address.</summary>
            public string Shown { get { return Link == "usb" ? Serial : Address; } }
        }

        static List<string> state;

        static int Main(string[] args)
        {
            string phonesPath = Environment.GetEnvironmentVariable("ADB_PHONES");
            if (string.IsNullOrEmpty(phonesPath)) phonesPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "phones.txt");
            string statePath = phonesPath + ".state";
            Phone[] phones = File.ReadAllLines(phonesPath).Select(line => line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
                .Where(fields => fields.Length == 9 && !fields[0].StartsWith("#"))
                .Select(fields => new Phone {
                    Serial = fields[0], Model = fields[1], Link = fields[2], State = fields[3], Ip = fields[4],
                    PairingPort = fields[5], ConnectPort = fields[6], Code = fields[7], Guid = fields[8]
                }).ToArray();
            state = File.Exists(statePath) ? File.ReadAllLines(statePath).ToList() : new List<string>();
            string before = string.Join("\n", state);
            int result = Answer(args, phones);
            // Only a change is written, so that calls at once don't read a half-written file.
            if (string.Join("\n", state) != before) File.WriteAllLines(statePath, state);
            return result;
        }

        static bool Has(string fact) { return state.Contains(fact); }

        static int Fail(string message) { Console.Error.WriteLine(message); return 1; }

        static int Answer(string[] args, Phone[] phones)
        {
            string command = string.Join(" ", args);
            // USB phones are always attached; a Wi-Fi phone shows once it is connected.
            Phone[] attached = phones.Where(phone => phone.Link == "usb" || Has("connected " + phone.Serial)).ToArray();
            if (command == "devices" || command == "devices -l") {
                Console.WriteLine("List of devices attached");
                for (int index = 0; index < attached.Length; index++) {
                    Phone phone = attached[index];
                    string product = phone.Model.ToLowerInvariant();
                    Console.WriteLine(phone.Shown.PadRight(22) + " " + phone.State + (args.Length == 1 ? "" : (phone.Link == "usb" ? " usb:1-" + (index + 1) : "") +
                        " product:" + product + " model:" + phone.Model + " device:" + product + " transport_id:" + (index + 1)));
                }
                Console.WriteLine();
                return 0;
            }
            if (command == "mdns services") {
                // A Wi-Fi phone shows its pairing dialog until it is paired, then its connect service.
                Console.WriteLine("List of discovered mdns services");
                foreach (Phone phone in phones.Where(phone => phone.Link == "wifi"))
                    Console.WriteLine(Has("paired " + phone.Serial)
                        ? phone.Guid + "\t_adb-tls-connect._tcp\t" + phone.Address
                        : phone.Serial + "\t_adb-tls-pairing._tcp\t" + phone.Ip + ":" + phone.PairingPort);
                return 0;
            }
            if (args.Length == 2 && args[0] == "pair") {
                Console.Write("Enter pairing code: ");
                string code = (Console.ReadLine() ?? "").Trim();
                Phone phone = phones.FirstOrDefault(item => item.Link == "wifi" && item.Ip + ":" + item.PairingPort == args[1]);
                if (phone == null) return Fail("Failed: Unable to start pairing client.");
                if (code != phone.Code) return Fail("Failed: Wrong password or connection was dropped.");
                if (!Has("paired " + phone.Serial)) state.Add("paired " + phone.Serial);
                Console.WriteLine("Successfully paired to " + args[1] + " [guid=" + phone.Guid + "]");
                return 0;
            }
            if (args.Length == 2 && args[0] == "connect") {
                Phone phone = phones.FirstOrDefault(item => item.Link == "wifi" && item.Address == args[1] && item.State == "device" && Has("paired " + item.Serial));
                if (phone == null) return Fail("failed to connect to '" + args[1] + "': Connection refused");
                if (!Has("connected " + phone.Serial)) state.Add("connected " + phone.Serial);
                Console.WriteLine("connected to " + args[1]);
                return 0;
            }
            if (args.Length < 3 || args[0] != "-s") return Fail("adb: unknown command " + command);
            Phone target = attached.FirstOrDefault(phone => phone.Shown == args[1]);
            if (target == null) return Fail("error: device '" + args[1] + "' not found");
            if (target.State != "device") return Fail("error: device " + target.State);
            string request = string.Join(" ", args.Skip(2));
            if (request == "shell ip -o -4 addr show scope global") {
                if (target.Ip != "-")
                    Console.WriteLine("47: wlan0    inet " + target.Ip + "/24 brd " + target.Ip.Substring(0, target.Ip.LastIndexOf('.')) +
                        ".255 scope global wlan0\\       valid_lft forever preferred_lft forever");
                return 0;
            }
            string installed = state.FirstOrDefault(fact => fact.StartsWith("installed " + target.Serial + " "));
            if (request == "shell dumpsys package info.dvkr.screenstream") {
                if (installed != null)
                    Console.WriteLine("Packages:\n  Package [info.dvkr.screenstream]:\n    versionCode=" + installed.Split(' ')[2] + " minSdk=23 targetSdk=34");
                return 0;
            }
            if (args.Length == 6 && request.StartsWith("install --no-streaming -r ")) {
                string file = args[5];
                if (!File.Exists(file)) return Fail("adb: failed to install " + file + ": Failure [INSTALL_FAILED_INVALID_APK: no such file]");
                // The version code follows the file's version name: 4.5.2 gives 45002.
                Match version = Regex.Match(Path.GetFileName(file), @"(\d+)\.(\d+)\.(\d+)");
                int code = version.Success ? int.Parse(version.Groups[1].Value) * 10000 + int.Parse(version.Groups[2].Value) * 1000 + int.Parse(version.Groups[3].Value) : 1;
                state.Remove(installed);
                state.Add("installed " + target.Serial + " " + code);
                Console.WriteLine("Performing Install\nSuccess");
                return 0;
            }
            return Fail("adb: unknown command " + request);
        }
    }
}
