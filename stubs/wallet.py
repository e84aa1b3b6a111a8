#!/usr/bin/env python3
"""Stand-in for the two outside servers the service calls: the wallet web service (PushTransaction, GetUserBalance,
GetMiniStatement, ReverseTransaction, NotifyUser) and the SMS gateway (SendSMS). Not the real services: it keeps the
accounts of accounts.csv beside it in memory, debits and credits them for real and prints a line for each call.
Usage: python3 stubs/wallet.py PORT (binds 127.0.0.1)."""
import csv
import json
import os
import random
import string
import sys
import threading
import time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

lock = threading.Lock()
with open(os.path.join(os.path.dirname(os.path.abspath(__file__)), "accounts.csv")) as f:
    accounts = [dict(row, balance=int(row["balance"])) for row in csv.DictReader(f)]
transactions = []  # dicts: id, full_id, card, account, amount (minor units, minus for a debit), type, status, ode, reversed


def answer(message, code=0, **data):
    return {"Message": message, "GlobalCode": code, "Data": {k: str(v) for k, v in data.items()}}


def find_account(card, account_number):
    for account in accounts:
        if account["card_number"] == card and account_number in ("", None, account["account_number"]):
            return account
    return None


def new_ids():
    short = "".join(random.choice(string.ascii_uppercase + string.digits) for _ in range(6))
    return short, time.strftime("%Y%m%d%H%M%S") + short


def record(account, card, amount, kind, status, ode):
    short, full = new_ids()
    transactions.append({"id": short, "full_id": full, "card": card, "account": account and account["account_number"],
                         "amount": amount, "type": kind, "status": status, "ode": ode or "", "reversed": False,
                         "date": time.strftime("%y%m%d")})
    return short, full


def push_transaction(t):
    card = t.get("CardNumber")
    account = find_account(card, t.get("AccountIdentification1"))
    same_currency = account and t.get("TransactionCurrency") == account["currency"]
    amount = int((t.get("TransactionAmount") if same_currency else t.get("SettlementAmount")) or 0)
    if t.get("TransactionStatus") == "REJECTED":
        _, full = record(account, card, 0, t.get("TransactionType"), "REJECTED " + (t.get("ActionReason") or ""), t.get("OriginalDataElements"))
        return answer("success", TranSimIDFull=full)
    if account is None:
        return answer("card or account unknown", 1)
    if account["balance"] < amount:
        return answer("insufficient funds", 2)
    account["balance"] -= amount
    short, full = record(account, card, -amount, t.get("TransactionType"), "APPROVED", t.get("OriginalDataElements"))
    notify = {"Form": "Card", "functionName": "PushTransaction", "user": account["account_number"], "transaction": full,
              "flag": "", "isCard": True, "isDebit": True, "isPayment": t.get("TransactionType") != "C_WalletToCashATM",
              "notificationType": "CardTransaction"}
    return answer("pushed", TranSimID=short, TranSimIDFull=full, notifyUserObj=json.dumps(notify))


def reverse_transaction(t):
    ode = (t.get("OriginalDataElements") or "")[:20]
    for original in reversed(transactions):
        if original["status"] == "APPROVED" and original["ode"][:20] == ode and original["card"] == (t.get("CardNumber") or original["card"]):
            if original["reversed"]:
                return answer("no reversal", TranSimIDFull=original["full_id"])
            replacement = t.get("ReplacementAmountTransaction")
            amount = int(replacement) if replacement else -original["amount"]
            account = find_account(original["card"], original["account"])
            account["balance"] += amount
            original["reversed"] = True
            _, full = record(account, original["card"], amount, "Reversal", "REVERSED", original["ode"])
            return answer("reversed", TranSimIDFull=full)
    return answer("no reversal", TranSimIDFull="")


def balance(query):
    account = find_account(query.get("PAN", [""])[0], query.get("AcctNo", [""])[0])
    if account is None:
        return answer("card or account unknown", 1)
    value = account["balance"]
    # DE 54: account type, amount type (available balance), currency, C or D, 12-digit amount
    return answer("success", Balance="0002" + account["currency"] + ("C" if value >= 0 else "D") + str(abs(value)).zfill(12))


def mini_statement(query):
    account = find_account(query.get("PAN", [""])[0], query.get("AcctNo", [""])[0])
    if account is None:
        return answer("card or account unknown", 1)
    last = [t for t in transactions if t["account"] == account["account_number"] and t["amount"]][-5:]
    lines = [t["date"] + ("C" if t["amount"] > 0 else "D") + str(abs(t["amount"])).zfill(12) for t in last]
    return answer("success", AdditionalData=";".join(lines))


class Handler(BaseHTTPRequestHandler):
    def reply(self, method, result, detail):
        body = json.dumps(result).encode()
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)
        print(method, detail, "->", result["Message"], json.dumps(result["Data"]), flush=True)

    def do_GET(self):
        url = urlparse(self.path)
        method, query = url.path.rsplit("/", 1)[-1], parse_qs(url.query)
        with lock:
            result = {"GetUserBalance": balance, "GetMiniStatement": mini_statement}.get(method, lambda q: None)(query)
        if result is None:
            self.send_error(404)
        else:
            self.reply(method, result, url.query)

    def do_POST(self):
        method = urlparse(self.path).path.rsplit("/", 1)[-1]
        body = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))) or b"{}")
        with lock:
            if method == "PushTransaction":
                result = push_transaction(body)
                detail = "%s %s %s %s" % (body.get("CardNumber"), body.get("TransactionType"), body.get("TransactionAmount"), body.get("TransactionStatus"))
            elif method == "ReverseTransaction":
                result = reverse_transaction(body)
                detail = "%s %s %s" % (body.get("CardNumber"), body.get("OriginalDataElements"), body.get("ReplacementAmountTransaction"))
            elif method in ("NotifyUser", "SendSMS"):
                result = answer("success")
                detail = json.dumps(body)
            else:
                self.send_error(404)
                return
        self.reply(method, result, detail)

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler)
    print("wallet stand-in listening on 127.0.0.1:%s" % sys.argv[1], flush=True)
    server.serve_forever()
