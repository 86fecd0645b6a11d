"""Stand-in for the app's bundled engine (engine/server.py), for tests and for trying the app by hand.

There is no model here. A "rewrite" is a plain rule applied to the text, every count is counted, and
every job moves on only when it is polled, so runs are fast and deterministic. State lives in memory
only (nothing is written to --state-dir); the one thing written to disk is a Files run's output,
next to its input. Python 3 standard library only.

Launch (what the app's LocalServer runs, in the engine folder):
    python.exe -I -B -X utf8 server.py --config config.json --state-dir DIR --port-file FILE
        --key-file FILE [--mock]
By hand:  python3 server.py --port 8951            (no --key-file: no key check)
Binds 127.0.0.1 on a free port (or --port N), writes the port to --port-file (temp file + os.replace)
once listening, and prints "listening on 127.0.0.1:<port>". Every request must carry the header
X-ZALVAREN-Style-Key with the key of --key-file, else 401 {"error": "status_error_generic"}.
Unknown flags are ignored. --mock makes status say "mock": true.

The rewrite rule (per line; the line is trimmed first):
  ja: the plain endings become polite: 「である。」 and 「だ。」 -> 「です。」, 「だった。」 -> 「でした。」
  en: runs of whitespace become one space and the first letter of each sentence is capitalised
      (at the line start and after . ! ? and a space).
  Key points form: bullet markers (- * • ・ 1.) are dropped, each point gets an end mark (。 or .),
  the points are joined into one paragraph, then the rule above applies.
A redo gives the same text again (the rule is deterministic); only "regen" and the redo counts move
(3 redos a result, and 3 a part, then 429 status_error_redo_limit_item). After a hand edit
(POST /api/output) a redo answers 409 redo_reverts_edit (reverts: the edited parts and the one
picked); sent again with "revert": true it drops every hand edit.
Counts: ja counts characters (CRLF as one, trimmed), en counts whitespace-separated words.
Files: .txt, .md (headings and code left as they are) and .docx are read; the result is written
next to the input as <name><suffix><ext> (suffix from the start body, default "_rewritten", and
"_partial" for a stopped file), never over an existing file.

Job cycles (P = config "polls_per_step", T = config "train_polls"):
  status:  idle; POST /api/load (or /api/warmup) -> "loading" for P status reads -> "ready".
           "load_on_start": true starts the load at once.
  rewrite: GET /api/result: 1st read "queued", then each part runs for P reads (the read that ends
           the last part says "done"). 1 part: queued, running, done with P=2. A draft is split at
           line breaks into ceil(units / split_units[lang]) parts (key points: always 1 part).
           A cancel shows "canceled" on the next read (split runs keep the parts done, resumable).
  files:   GET /api/files/job: each read moves one step: a row goes waiting -> running (each
           rewrite press, ceil(units / split_units), takes P reads) -> saved; the read that saves
           the last row says "done". Unchanged rows are saved as they are, with no output file.
  train:   GET /api/train/status?sid=: "running" for T-1 reads, then "done" (a new style, the one in use).
           The write route starts training by itself once the pieces reach the target, unless /api/train
           would refuse it; then the session's status is "none" with that refusal as its error.
  sign-in: POST /api/account/browser/start -> "waiting" until POST /api/stub/browser_done.

Control endpoints (for tests only; key-checked like the rest; nothing in the app calls them):
  POST /api/stub/set {"engine": "cloud"|"local", "signed_in": bool, "entitled": bool,
                      "quota": {"limit": n, "used": n, "extra": n}, "inbox": "<text>",
                      "fail_next": "<error key>", "trial": {"limit": n, "used": n} | null,
                      "bought": {"retrain": n, "extra_use": n}}   (any subset) -> the stand-in's settings.
       quota: the cloud allowance (default 100000 a month, no extra). Cloud rewrites and file
       presses draw on it; a split run that runs short stops with "stop": "purchase" and is
       resumable again once the allowance covers its next part. inbox: a draft-form text to take.
       fail_next: the next rewrite, files run or training ends in that error (a split rewrite after
       all but its last part, so it stops resumable; a files run at the
       last press of the first file it rewrites).
       trial: a signed-in cloud account that has not bought is in a trial of `limit` rewrites: it may
       rewrite and train; every rewrite part and file press takes one (status account.trial, a files
       plan's trial_left), and when none is left the engine refuses with status_error_trial_exhausted.
       A training done in a trial makes 2 candidate styles (status candidates, newest training first),
       to try (a rewrite's "profile") and choose (POST /api/profile).
       bought: retrains and extra uses bought, added to those held (each held until 30 days after).
  POST /api/stub/browser_done {}: the person finished signing in in the browser: the account is
       signed in and the browser sign-in's next status read is "done".
  POST /api/stub/die {}: the engine crashes (exits with code 1) just after answering.
By default the engine is "local": no account at all. With "cloud", nobody is signed in and nothing
is bought (status error status_error_signin, then status_error_not_entitled) until a test's own
call says otherwise. There is no licence or purchase check anywhere, and none is offered.

Training allowances (cloud, GET /api/guide train): the plan includes 3 trainings, and at most 3 in any
30 days; both gate only remaking a style (a use and language that already has one: train_allowance_used,
quota_exceeded), and a retrain held (bought) counts as one more. A new use needs a free style slot: 1,
and one more for each extra use bought (style_slots_used). A retrain costs 3000, an extra use 6000; one
can be bought with a monthly plan (entitled) while none is held. /api/train and the write route's own
start refuse with status_error_<gate> (status_error_quota for the window).

Not done: PDF files are not read (Files leaves them out; the upload says "no_text"); the monthly redo
count and the retrain and extra-use tries are not modelled.
"""
import argparse
import datetime
import email
import email.policy
import email.utils
import hmac
import html
import json
import mailbox
import math
import os
import re
import secrets
import sys
import threading
import time
import traceback
import zipfile
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit
from xml.sax.saxutils import escape

LOCK = threading.RLock()
CFG = {"engine": "local", "lang": "ja", "load_on_start": False,
       "split_units": {"ja": 1500, "en": 600}, "polls_per_step": 2, "train_polls": 3}
S = {}                     # engine, account and misc state
JOBS, SESS = {}, {}        # rewrite jobs by id, onboarding sessions by sid
KEY, PORT, MOCK, SERVER = None, 0, False, None

LANGS = ("ja", "en")
SEC_PER_PART = 30          # the eta a part (or a file press) is said to take
CONFIRM_PARTS = 10         # a split plan above this asks before it starts
REDO_LIMIT = 3             # redos per result, and per part
TRAIN_INCLUDED = 3         # the trainings a cloud plan includes
TRAIN_WINDOW, WINDOW_DAYS = 3, 30   # and at most 3 in any 30 days (both gate remaking a style only)
STYLE_SLOTS = 1            # the uses a cloud account may hold styles for, before bought extra uses
PRICES = {"retrain": 3000, "extra_use": 6000}
TRIAL_CANDIDATES = 2       # the styles a training in a trial makes, to try before choosing one
STAGES = ("check_files", "load_model", "apply_style", "warmup")
FILE_EXTS = (".txt", ".md", ".docx")
UPLOAD_EXTS = (".txt", ".md", ".docx", ".eml", ".mbox")
MAX_FILES, MAX_FILE_BYTES, MBOX_MAX = 50, 20 * 1024 * 1024, 5000
UNITS = {
    "ja": {"lang": "ja", "unit": "chars", "rewrite": {"min": 50, "max": 30000}, "points": {"min": 10, "max": 4000},
           "onb": {"target": 2000, "piece_min": 100, "warmup_min": 150, "task_min": 180},
           "upload": {"min_any": 8000, "min_full": 8000, "cap": 200000, "write_route": True}},
    "en": {"lang": "en", "unit": "words", "rewrite": {"min": 24, "max": 14000}, "points": {"min": 5, "max": 1900},
           "onb": {"target": 2000, "piece_min": 50, "warmup_min": 75, "task_min": 90},
           "upload": {"min_any": 8000, "min_full": 8000, "cap": 100000, "write_route": True}},
}
KP_FIELDS = {  # use -> [(field id, multi)]; copy keys are kpf_<use>_<field>_name|hint|example
    "work_mail": [("party", False), ("self", False), ("subject", False), ("points", True), ("numbers", True), ("request", False)],
    "work_doc": [("kind", False), ("points", True), ("numbers", True), ("decided", True), ("next", True)],
    "blog": [("title", False), ("theme", False), ("events", True), ("numbers", True), ("thoughts", True)],
    "sns": [("events", True), ("numbers", True), ("feeling", False)],
    "essay": [("title", False), ("events", True), ("thoughts", True)],
    "paper": [("title", False), ("question", False), ("facts", True), ("numbers", True), ("view", True), ("next", True)],
    "article": [("title", False), ("facts", True), ("conditions", True), ("caution", True), ("numbers", True)],
    "general": [("title", False), ("points", True), ("numbers", True), ("note", True)],
}
ONB_USES = {"ja": [("work_mail", "仕事のメール", 300), ("work_doc", "仕事の文書", 400), ("blog", "ブログ", 400),
                   ("sns", "SNS", 140), ("essay", "エッセイ", 400), ("paper", "論文・レポート", 400), ("article", "記事", 400)],
            "en": [("work_mail", "Work email", 120), ("work_doc", "Work documents", 160), ("blog", "Blog", 160),
                   ("sns", "Social posts", 50), ("essay", "Essays", 160), ("paper", "Papers and reports", 160), ("article", "Articles", 160)]}
ONB_TEXT = {
    "ja": {"scenes": ["社内", "社外", "友人"], "button": "別のお題にする", "note": "書きにくいお題は変えられます。",
           "warmup": {"prompt": "最近あったことを自由に書いてください。"},
           "tasks": [{"prompt": "来週の打ち合わせの日程を調整するメールを書いてください。", "scene": 1,
                      "alts": [{"prompt": "会議の資料を送るメールを書いてください。"}]},
                     {"prompt": "週末の過ごし方について書いてください。", "scene": 2, "alts": []},
                     {"prompt": "次のメモをもとに文章にしてください。", "material": "・納期は3日遅れる\n・理由は部品の入荷待ち\n・代替案を検討中", "scene": 0, "alts": []}]},
    "en": {"scenes": ["At work", "With clients", "With friends"], "button": "Another topic", "note": "You can change a topic that is hard to write about.",
           "warmup": {"prompt": "Write freely about something that happened recently."},
           "tasks": [{"prompt": "Write an email to set a time for next week's meeting.", "scene": 1,
                      "alts": [{"prompt": "Write an email that sends the meeting papers."}]},
                     {"prompt": "Write about how you spent the weekend.", "scene": 2, "alts": []},
                     {"prompt": "Turn these notes into prose.", "material": "- delivery is 3 days late\n- waiting for parts\n- looking at other options", "scene": 0, "alts": []}]},
}


# ---- counting and the rewrite rule ------------------------------------------------------------

def count(text, lang):
    if not text:
        return 0
    if lang == "en":
        return len(text.split())
    return len(text.replace("\r\n", "\n").replace("\r", "\n").strip())


JA_CHARS = re.compile(r"[\u3040-\u30ff\u3400-\u9fff\uff66-\uff9f]")


def text_lang(text):
    """ja or en by the letters the text is made of; None when it has neither."""
    ja, latin = len(JA_CHARS.findall(text)), len(re.findall(r"[A-Za-z]", text))
    if not ja and not latin:
        return None
    return "ja" if ja * 3 >= latin else "en"


JA_ENDINGS = (("である。", "です。"), ("だった。", "でした。"), ("だ。", "です。"))
BULLET = re.compile(r"^\s*(?:[-*]\s+|[\u2022\u30fb]\s*|\d+[.)]\s+)")


def rewrite_line(line, lang):
    s = line.strip()
    if lang == "en":
        s = re.sub(r"\s+", " ", s)
        return re.sub(r"(^|[.!?] )([a-z])", lambda m: m.group(1) + m.group(2).upper(), s)
    for plain, polite in JA_ENDINGS:
        s = s.replace(plain, polite)
    return s


def keypoints_prose(text, lang):
    end = "." if lang == "en" else "。"
    points = [p for p in (BULLET.sub("", l).strip() for l in text.split("\n")) if p]
    points = [p if p[-1] in ".!?。！？" else p + end for p in points]
    return rewrite_line((" " if lang == "en" else "").join(points), lang)


def split_parts(lines, lang, n):
    """Groups lines into at most n runs of about equal units: [(start, end)] line ranges."""
    total, parts, start, acc = sum(count(l, lang) for l in lines), [], 0, 0
    for i, line in enumerate(lines):
        acc += count(line, lang)
        if len(parts) < n - 1 and i + 1 < len(lines) and acc * n >= total * (len(parts) + 1):
            parts.append((start, i + 1))
            start = i + 1
    return parts + [(start, len(lines))]


def plan_parts(units, lang, form):
    return 1 if form == "keypoints" else max(1, math.ceil(units / CFG["split_units"][lang]))


def polls():
    return max(1, int(CFG["polls_per_step"]))


def take_fail():
    key, S["fail_next"] = S["fail_next"], None
    return key


# ---- account, quota, status ----------------------------------------------------------------------

def cloud():
    return S["engine"] == "cloud"


def account_known():
    return not cloud() or S["signed_in"]


def quota_left():
    q = S["quota"]
    return max(0, q["limit"] - q["used"]) + q["extra"]


def trial():
    """The trial ({limit, used}) while a signed-in cloud account that has not bought is in one, else None."""
    return S["trial"] if cloud() and S["signed_in"] and not S["entitled"] else None


def charge(units):
    """Takes one rewrite off a trial, else units off the cloud allowance (the month first, then extra);
    the error key when short, else None."""
    t = trial()
    if t:
        if t["used"] >= t["limit"]:
            return "status_error_trial_exhausted"
        t["used"] += 1
        return None
    if not cloud():
        return None
    q = S["quota"]
    if units > quota_left():
        return "status_error_quota"
    month = min(units, max(0, q["limit"] - q["used"]))
    q["used"] += month
    q["extra"] -= units - month
    return None


def refusal():
    """Why the cloud engine will not write now, or None."""
    if not cloud():
        return None
    if not S["signed_in"]:
        return "status_error_signin"
    if not S["entitled"]:
        t = trial()
        return "status_error_not_entitled" if not t else "status_error_trial_exhausted" if t["used"] >= t["limit"] else None
    if quota_left() <= 0:
        return "status_error_quota"
    return None


def quota_view():
    q, today = S["quota"], datetime.datetime.now(datetime.timezone.utc)
    nxt = datetime.datetime(today.year + today.month // 12, today.month % 12 + 1, 1, tzinfo=datetime.timezone.utc)
    left = max(0, q["limit"] - q["used"])
    near, out = 0 < left <= q["limit"] // 10, left + q["extra"] <= 0
    return {"unit": UNITS[S["lang"]]["unit"], "plan": "stub", "limit": q["limit"], "used": q["used"], "left": left,
            "near": near, "out": out, "resets_at": int(nxt.timestamp() * 1000),
            "extra": {"left": q["extra"], "next_expires_at": None}, "can_buy_extra": False, "can_upgrade": False,
            "notice": "out" if out else "near" if near and not q["seen"] else None}


def profile(sid=None):
    sid = sid or S["profile"]
    return next((p for p in S["profiles"] if p["sid"] == sid), None)


def ref(p):
    return {"sid": p["sid"], "date": p["date"]}


def api_status(q, b):
    if q.get("lang") in LANGS:
        S["lang"] = q["lang"]
    if S["state"] == "loading":
        S["load_reads"] += 1
        if S["load_reads"] > polls():
            S["state"] = "ready"
    fj = S["files_job"]
    st = {"model_ok": True, "port": PORT, "mock": MOCK, "engine": S["engine"], "lang": S["lang"],
          "units": UNITS[S["lang"]], "queue": sum(j["state"] in ("queued", "running") for j in JOBS.values()),
          "form": "draft", "form_switch": cloud(), "inbox": bool(S["inbox"]),
          "files": {"enabled": True, "exts": list(FILE_EXTS), "max_files": MAX_FILES},
          "files_job": bool(fj and fj["state"] == "running")}
    key = refusal() or (None if S["profiles"] else "status_error_no_profile")
    if key:
        st.update(state="error", error=key)
    else:
        st["state"] = S["state"]
        if S["state"] == "loading":
            st["stage"] = STAGES[(S["load_reads"] - 1) % len(STAGES)]
    if account_known() and profile():
        cur = profile()
        st.update(profile=ref(cur), profiles=[ref(p) for p in S["profiles"]], ckpt_date=cur["date"])
        st["styles"] = {l: ref(cur if cur["lang"] == l else ps[-1]) for l in LANGS
                        for ps in [[p for p in S["profiles"] if p["lang"] == l]] if ps}
        if cloud():
            st["kp_use"] = cur["use"]
            if S["candidates"]:
                st["candidates"] = S["candidates"]
    if cloud():
        st["account"] = {"signed_in": S["signed_in"], "can_resume": False}
        if S["signed_in"]:
            st["account"].update(email=S["email"], quota=quota_view())
        if trial():
            st["account"]["trial"] = dict(trial())
    return st


def api_load(q, b):
    if S["state"] == "idle":
        S["state"], S["load_reads"] = "loading", 0
    return {}


def api_unload(q, b):
    if files_running():
        return 409, {"error": "busy"}
    S["state"] = "idle"
    return {}


def api_warmup(q, b):
    api_load(q, b)
    return {"warm": S["state"]}


def api_quit(q, b):
    threading.Thread(target=quit_later, args=(b.get("now") is True,), daemon=True).start()
    return {}


def quit_later(now):
    time.sleep(0.2)                                      # let the 200 go out first
    threading.Timer(5, os._exit, (0,)).start()           # never hang on the way out
    with LOCK:
        fj = S["files_job"]
        if fj and fj["state"] == "running":
            if now:
                stop_files(fj)                           # save what is done at once
            else:
                for _ in range(100000):                  # finish the run (each step is instant)
                    if fj["state"] != "running":
                        break
                    files_step(fj)
    SERVER.shutdown()


# ---- rewrite jobs --------------------------------------------------------------------------------

def new_id(prefix):
    return prefix + "-" + secrets.token_hex(6)


def limits(lang, form):
    t = UNITS[lang]
    r = t["points"] if form == "keypoints" else t["rewrite"]
    return r["min"], r["max"]


def make_job(text, lang, form, prof, root=None, part=None):
    """A rewrite job. Roots carry the result, its edit, its redo counts and its history row."""
    j = {"id": new_id("job"), "state": "queued", "reads": 0, "done": 0, "cancel": False, "error": None,
         "stop": None, "resumable": False, "t0": time.time(), "took": 0.0, "fail": take_fail(),
         "profile": prof, "part": part}
    if root is None:
        src = text.split("\n")
        if form == "keypoints":
            out, parts = [keypoints_prose(text, lang)], [(0, len(src))]
        else:
            out = [rewrite_line(l, lang) for l in src]
            parts = split_parts(src, lang, plan_parts(count(text, lang), lang, form))
        j.update(root=j["id"], input=text, lang=lang, form=form, src=src, out=out, parts=parts,
                 run=list(range(len(parts))), regen=0, left=REDO_LIMIT, part_left=[REDO_LIMIT] * len(parts),
                 edited=None, edited_parts=[], at=None, listed=False)
    else:
        j.update(root=root["id"], input=root["input"], lang=root["lang"], form=root["form"], src=root["src"],
                 out=root["out"], parts=root["parts"], run=[part - 1] if part else list(range(len(root["parts"]))))
    JOBS[j["id"]] = j
    return j


def root_of(j):
    return JOBS[j["root"]]


def is_root(j):
    return j["root"] == j["id"]


def piece(j, i, lines=None):
    a, b = j["parts"][i]
    return "\n".join((lines or j["out"])[a:b])


def output(root):
    return root["edited"] if root["edited"] is not None else "\n".join(root["out"])


def partial(j):
    if not is_root(j) and j["state"] in ("canceled", "error"):
        return output(root_of(j))                         # a stopped redo keeps the result shown
    return "\n".join(piece(j, i) for i in j["run"][:j["done"]])


def advance(j):
    """One /api/result read of a job that has not ended."""
    if j["state"] not in ("queued", "running"):
        return
    if j["cancel"]:
        return end_job(j, "canceled")
    j["reads"] += 1
    if j["reads"] == 1:
        return                                            # this read says "queued"
    j["state"] = "running"
    if (j["reads"] - 1) % polls():
        return
    last = j["done"] == len(j["run"]) - 1
    if last and j["fail"]:
        return end_job(j, "error", j["fail"])
    short = charge(next_units(j))
    if short:
        return end_job(j, "error", short, "purchase" if j["done"] and short == "status_error_quota" else None)
    j["done"] += 1
    if last:
        finish_job(j)


def next_units(j):
    return count(piece(j, j["run"][j["done"]], j["src"]), j["lang"])


def end_job(j, state, error=None, stop=None):
    j.update(state=state, error=error, stop=stop, fail=None, cancel=False)
    n = len(j["parts"])
    j["resumable"] = is_root(j) and n > 1 and 0 < j["done"] < n and stop is None
    if is_root(j) and j["done"] > 0:
        j.update(listed=True, at=time.time())


def finish_job(j):
    j.update(state="done", took=round(time.time() - j["t0"], 2), fail=None)
    root = root_of(j)
    if not is_root(j):
        root["regen"] += 1
        root["left"] -= 1
        if j["part"]:
            root["part_left"][j["part"] - 1] -= 1
        root["edited"], root["edited_parts"] = None, []
        j["profile_changed"] = root["profile"] != j["profile"]
        root["profile"] = j["profile"]
    root.update(listed=True, at=time.time())


def redo_view(root):
    v = {"root": root["id"], "left": max(0, root["left"]), "edited": root["edited"] is not None}
    if len(root["parts"]) > 1:
        ed = root["edited_parts"]
        v["parts"] = [dict({"i": i + 1, "left": max(0, root["part_left"][i]), "head": piece(root, i).strip().split("\n")[0][:40],
                            "edited": i + 1 in ed}, **({"reverts": [min(ed), max(ed)]} if i + 1 in ed else {}))
                      for i in range(len(root["parts"]))]
    return v


def job_view(j):
    root, n = root_of(j), len(j["run"])
    v = {"state": j["state"], "form": j["form"]}
    if j["state"] in ("queued", "running"):
        v.update(partial=partial(j), progress={"chunk": min(j["done"] + 1, n), "chunks": n},
                 eta_sec=(n - j["done"]) * SEC_PER_PART)
        if not is_root(j):
            v["redo"] = {"root": root["id"]}
    elif j["state"] == "done":
        v.update(output=output(root), parts=len(root["parts"]), warns=[], regen=root["regen"],
                 took_sec=j["took"], redo=redo_view(root))
        if j["form"] == "draft":
            v["pairs"] = [{"in": s, "out": o} for s, o in zip(root["src"], root["out"]) if s.strip()]
        else:
            v["input_prose"] = not any(BULLET.match(l) for l in root["src"] if l.strip())
        if j.get("profile_changed"):
            v["profile_changed"] = True
    else:
        if j["stop"] == "purchase" and quota_left() >= next_units(j):   # the allowance is back: resumable
            j.update(stop=None, resumable=True)
        v["partial"] = partial(j)
        if j["error"]:
            v["error"] = j["error"]
        if is_root(j) and len(j["parts"]) > 1:
            v.update(done_parts=j["done"], parts_total=len(j["parts"]), resumable=j["resumable"])
        if j["stop"]:
            v["stop"] = j["stop"]
    return v


def job_arg(b):
    j = JOBS.get(b.get("id") if isinstance(b.get("id"), str) else "")
    return j, (None if j else (404, {"error": "status_error_generic"}))


def api_rewrite(q, b):
    text, lang, form = b.get("text"), b.get("lang", S["lang"]), b.get("form") or "draft"
    if not isinstance(text, str) or lang not in LANGS or form not in ("draft", "keypoints"):
        return 400, {"error": "status_error_generic"}
    text = text.replace("\r\n", "\n").replace("\r", "\n").strip()
    lo, hi = limits(lang, form)
    n = count(text, lang)
    if n < lo:
        return 400, {"error": "input_too_short"}
    if n > hi:
        return 400, {"error": "input_too_long" + ("_words" if lang == "en" else "")}
    key = refusal()
    if key:
        return 403, {"error": key}
    prof = b.get("profile") if isinstance(b.get("profile"), str) and profile(b.get("profile")) else S["profile"]
    return {"id": make_job(text, lang, form, prof)["id"]}


def api_plan(q, b):
    try:
        units = int(q.get("units", ""))
    except ValueError:
        return 400, {"error": "status_error_generic"}
    lang = q.get("lang") if q.get("lang") in LANGS else S["lang"]
    parts = plan_parts(max(0, units), lang, q.get("form", "draft"))
    return {"parts": parts, "eta_sec": parts * SEC_PER_PART, "confirm": parts > CONFIRM_PARTS}


def api_result(q, b):
    j = JOBS.get(q.get("id", ""))
    if not j:
        return 404, {"error": "status_error_generic"}
    advance(j)
    return job_view(j)


def api_cancel(q, b):
    j, err = job_arg(b)
    if err:
        return err
    if j["state"] in ("queued", "running"):
        j["cancel"] = True
    return {}


def api_again(q, b):
    j, err = job_arg(b)
    if err:
        return err
    key = refusal()
    if key:
        return 403, {"error": key}
    root = root_of(j)
    return {"id": make_job(root["input"], root["lang"], root["form"], S["profile"])["id"]}


def api_resume(q, b):
    j, err = job_arg(b)
    if err:
        return err
    key = refusal()
    if key:
        return 403, {"error": key}
    if j["state"] not in ("canceled", "error") or not j["resumable"] or j["stop"]:
        return 409, {"error": "status_error_generic"}
    j.update(state="queued", reads=0, error=None, resumable=False, fail=take_fail())
    return {"id": j["id"]}


def api_redo(q, b):
    j, err = job_arg(b)
    if err:
        return err
    root, part = root_of(j), b.get("part")
    if root["state"] != "done":
        return 409, {"error": "status_error_generic"}
    if part is not None and (type(part) is not int or not 1 <= part <= len(root["parts"]) or len(root["parts"]) < 2):
        return 400, {"error": "status_error_generic"}
    if root["left"] <= 0 or (part and root["part_left"][part - 1] <= 0):
        return 429, {"error": "status_error_redo_limit_item"}
    if root["edited"] is not None and b.get("revert") is not True:
        run = root["edited_parts"] + [part] if part else []      # a revert drops every hand edit
        return 409, dict({"error": "redo_reverts_edit"}, **({"reverts": [min(run), max(run)]} if run else {}))
    key = refusal()
    if key:
        return 403, {"error": key}
    return {"id": make_job(None, None, None, S["profile"], root=root, part=part)["id"]}


def api_output(q, b):
    j, err = job_arg(b)
    if err:
        return err
    root, text = root_of(j), b.get("text")
    if not isinstance(text, str):
        return 400, {"error": "status_error_generic"}
    if root["state"] != "done":
        return 409, {"error": "status_error_generic"}
    if text == "\n".join(root["out"]):
        root["edited"], root["edited_parts"] = None, []
    else:
        root["edited"] = text
        n = len(root["parts"])
        root["edited_parts"] = [i + 1 for i in range(n) if n > 1 and piece(root, i) not in text]
    return {}


# ---- history and inbox ---------------------------------------------------------------------------

def history_item(r):
    it = {"at": int(r["at"]), "id": r["id"], "input": r["input"], "lang": r["lang"], "form": r["form"],
          "warns": [], "regen": r["regen"], "edited": r["edited"] is not None}
    if r["state"] == "done":
        it.update(output=output(r), redo=redo_view(r))
    else:
        it.update(output=partial(r), partial=True, done_parts=r["done"], parts_total=len(r["parts"]))
        it.update({k: r[k] for k in ("error", "stop") if r[k]})
    return it


def api_history(q, b):
    rows = sorted((j for j in JOBS.values() if j.get("listed")), key=lambda j: j["at"], reverse=True)
    return {"items": [history_item(r) for r in rows[:50]], "redo_pending": False, "account_loading": False}


def api_history_clear(q, b):
    for j in JOBS.values():
        j["listed"] = False
    S["kp_values"].pop(S["email"] if account_known() and cloud() else None, None)
    return {"ok": True, "items": []}


def api_inbox_put(q, b):
    text, form = b.get("text"), b.get("form", "draft")
    if not isinstance(text, str) or not text.strip():
        return 400, {"error": "input_too_short"}
    if form not in ("draft", "keypoints"):
        return 400, {"error": "status_error_generic"}
    S["inbox"].append({"text": text, "form": form})
    return {"ok": True}


def api_inbox_take(q, b):
    return {"item": S["inbox"].pop(0) if S["inbox"] else None}


# ---- account, profile, quota, guide, key points -----------------------------------------------------

def api_profile(q, b):
    if not isinstance(b.get("sid"), str) or not profile(b["sid"]):
        return 404, {"error": "status_error_generic"}
    S["profile"] = b["sid"]
    return {}


def api_browser_start(q, b):
    if not cloud():
        return 409, {"ok": False, "error": "status_error_generic"}
    S["browser"] = "done" if S["signed_in"] else "waiting"
    return {"ok": True}


def api_browser_status(q, b):
    return {"state": S["browser"]}


def api_browser_cancel(q, b):
    if S["browser"] == "waiting":
        S["browser"] = "idle"
    return {"ok": True}


def api_signup(q, b):                                  # signs nobody in: the browser sign-in does
    return {"ok": False, "error": "status_error_signin"}


def api_logout(q, b):
    S["signed_in"], S["browser"] = False, "idle"
    return {"ok": True}


def api_account(q, b):
    on = cloud() and S["signed_in"]
    return {"signed_in": on, "email": S["email"] if on else None, "plan": "stub" if on and S["entitled"] else "",
            "monthly": ""}


def api_quota_seen(q, b):
    S["quota"]["seen"] = True
    return {}


def api_quota_refresh(q, b):
    return {}


def offer(kind, held):
    """A retrain or an extra use: the bought ones held (until a window after the purchase), and whether one
    more can be bought (with a monthly plan, while none is held)."""
    can, at = S["entitled"] and held <= 0, S["bought_at"].get(kind)
    return {"can_buy": can, "held": held, "price": PRICES[kind],
            "reason": None if can else "already_held" if S["entitled"] else "no_monthly",
            "expires_at": int((at + WINDOW_DAYS * 86400) * 1000) if held > 0 and at else None}


def allowance():
    """A cloud account's training allowances, counted from the trainings done here and what a test's own
    call bought: the plan's trainings (remaining), the window, the styles' uses and the two purchases."""
    done, bought, now = S["trainings"], S["bought"], time.time()
    recent = sorted(t["at"] for t in done if t["at"] > now - WINDOW_DAYS * 86400)
    held = sorted({(t["use"], t["lang"]) for t in done})
    retrains = bought["retrain"] - sum(t["retrain"] for t in done)
    slots = STYLE_SLOTS + bought["extra_use"]
    return {"included": TRAIN_INCLUDED, "remaining": max(0, TRAIN_INCLUDED - len(done)) + retrains,
            "window": {"days": WINDOW_DAYS, "limit": TRAIN_WINDOW, "used": len(recent), "next_free_at":
                       int((recent[0] + WINDOW_DAYS * 86400) * 1000) if len(recent) >= TRAIN_WINDOW else None},
            "retrain": offer("retrain", retrains), "extra_use": offer("extra_use", slots - max(STYLE_SLOTS, len(held))),
            "styles": {"held": [{"use": u, "lang": l} for u, l in held], "slots": slots, "new_ok": len(held) < slots,
                       "blocked_by": None if len(held) < slots else "style_slots_used"}}


def train_gate(a, running=False):
    """Why no style may be remade now (the guide's blocked_by), or None. A new use asks only for a slot."""
    if cloud() and not S["entitled"] and not trial():
        return "not_entitled"
    if running:
        return "job_busy"
    if a.get("remaining", 1) <= 0:
        return "train_allowance_used"
    return "quota_exceeded" if a["window"]["used"] >= a["window"]["limit"] > 0 else None


def train_refusal(s):
    """The key /api/train refuses the session's training with, or None: remaking a style meets the guide's
    gates, a new use asks for a free slot. The write route's own start asks the same."""
    if not cloud():
        return None
    a, style = allowance(), {"use": s["use"] or "general", "lang": s["lang"]}
    gate = train_gate(a)
    if gate == "not_entitled" or gate and style in a["styles"]["held"]:
        return "status_error_" + ("quota" if gate == "quota_exceeded" else gate)
    if style not in a["styles"]["held"] and not a["styles"]["new_ok"]:
        return "status_error_style_slots_used"
    return None


def api_guide(q, b):
    running = [s for s in SESS.values() if s["train"] and s["train"]["state"] == "running"]
    train = {"entitled": not cloud() or S["entitled"], "done": len(S["trainings"]), "window": {"limit": 0, "used": 0}}
    if cloud():
        train.update(allowance())
    gate = train_gate(train, bool(running))
    train["can_start"] = gate is None
    if gate:
        train["blocked_by"] = gate
    training = {"state": "training" if running else "idle", "candidates": len(S["candidates"])}
    if S["last_train"]:
        training["last"] = {"status": S["last_train"]}
    if running:
        train["open"] = training["running"] = {"id": "train-" + running[0]["id"], "sid": running[0]["id"], "status": "running"}
    return {"signed_in": account_known(), "has_style": bool(S["profiles"]),
            "uses": {p["sid"]: p["use"] for p in S["profiles"]}, "train": train, "training": training}


def kp_use(q_or_b):
    use = q_or_b.get("use") or (profile() or {}).get("use") or "general"
    return use if isinstance(use, str) and use in KP_FIELDS else None


def api_kp_schema(q, b):
    use = kp_use(q)
    if not cloud() or not use:
        return 404, {"error": "status_error_generic"}
    f = lambda fid, part: "kpf_%s_%s_%s" % (use, fid, part)
    return {"use": use, "current_use": (profile() or {}).get("use"), "labels": True,
            "fields": [{"id": fid, "label": None, "multi": multi, "name": f(fid, "name"), "hint": f(fid, "hint"),
                        "example": f(fid, "example")} for fid, multi in KP_FIELDS[use]]}


def api_kp_assemble(q, b):
    use, values = kp_use(b), b.get("values")
    if not cloud():
        return 404, {"error": "status_error_generic"}
    if not use or not isinstance(values, dict):
        return 400, {"error": "status_error_generic"}
    lines, blocks = [], 0
    for fid, multi in KP_FIELDS[use]:
        v = values.get(fid)
        pts = [BULLET.sub("", l).strip() for l in (v.split("\n") if isinstance(v, str) else [])]
        pts = [p for p in pts if p]
        if pts:
            blocks += 1
            lines += ["- " + p for p in pts] if multi else ["- " + " ".join(pts)]
    text, lang = "\n".join(lines), S["lang"]
    n, (lo, hi) = count(text, lang), limits(lang, "keypoints")
    v = {"text": text, "chars": n, "lines": len(lines), "blocks": blocks}
    if n < lo or n > hi:
        v["error"] = "too_short" if n < lo else "too_long"
    return v


def api_kp_values(q, b):
    if not cloud():
        return 404, {"error": "status_error_generic"}
    owner = S["email"] if S["signed_in"] else None
    return {"values": S["kp_values"].get(owner, {}) if owner else {}, "owner": owner, "account_loading": False}


def api_kp_values_save(q, b):
    if not cloud():
        return 404, {"error": "status_error_generic"}
    if not S["signed_in"]:
        return {"ok": True, "saved": False}
    if b.get("owner") != S["email"]:
        return 409, {"error": "kp_values_owner_changed"}
    vals = b.get("values") if isinstance(b.get("values"), dict) else {}
    S["kp_values"][S["email"]] = {u: {k: v for k, v in f.items() if isinstance(v, str)}
                                  for u, f in vals.items() if isinstance(f, dict)}
    return {"ok": True, "saved": True}


# ---- reading files --------------------------------------------------------------------------------

def read_plain(path):
    raw = open(path, "rb").read()
    encs = ("utf-16",) if raw[:2] in (b"\xff\xfe", b"\xfe\xff") else ("utf-8-sig", "cp932")
    for enc in encs:
        try:
            return raw.decode(enc).replace("\r\n", "\n").replace("\r", "\n")
        except UnicodeDecodeError:
            pass
    return None


def docx_paragraphs(path):
    with zipfile.ZipFile(path) as z:
        xml = z.read("word/document.xml").decode("utf-8")
    return [html.unescape("".join(re.findall(r"<w:t(?:\s[^>]*)?>([^<]*)</w:t>", p)))
            for p in re.findall(r"<w:p(?:\s[^>]*)?>.*?</w:p>|<w:p/>", xml, re.S)]


DOCX_PARTS = {
    "[Content_Types].xml": '<?xml version="1.0" encoding="UTF-8" standalone="yes"?><Types xmlns="http://schemas.openxmlformats.org/package/2006/content-types">'
    '<Default Extension="rels" ContentType="application/vnd.openxmlformats-package.relationships+xml"/><Default Extension="xml" ContentType="application/xml"/>'
    '<Override PartName="/word/document.xml" ContentType="application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml"/></Types>',
    "_rels/.rels": '<?xml version="1.0" encoding="UTF-8" standalone="yes"?><Relationships xmlns="http://schemas.openxmlformats.org/package/2006/relationships">'
    '<Relationship Id="rId1" Type="http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument" Target="word/document.xml"/></Relationships>',
}


def write_docx(path, paras):
    body = "".join('<w:p><w:r><w:t xml:space="preserve">%s</w:t></w:r></w:p>' % escape(p) for p in paras)
    with zipfile.ZipFile(path, "x", zipfile.ZIP_DEFLATED) as z:
        for name, data in DOCX_PARTS.items():
            z.writestr(name, data)
        z.writestr("word/document.xml", '<?xml version="1.0" encoding="UTF-8" standalone="yes"?><w:document '
                   'xmlns:w="http://schemas.openxmlformats.org/wordprocessingml/2006/main"><w:body>%s</w:body></w:document>' % body)


def file_paragraphs(path, ext):
    """[(text, prose)] for a Files input; prose paragraphs are the ones rewritten. None: unreadable."""
    try:
        if ext == ".docx":
            return [(p, bool(p.strip())) for p in docx_paragraphs(path)]
        text = read_plain(path)
    except (OSError, KeyError, zipfile.BadZipFile, UnicodeDecodeError):
        return None
    if text is None:
        return None
    out, fence = [], False
    for line in text.split("\n"):
        mark = ext == ".md" and line.lstrip().startswith(("```", "~~~"))
        fence = fence != mark
        markup = ext == ".md" and (mark or fence or line.lstrip().startswith(("#", "|", "<", "---")))
        out.append((line, bool(line.strip()) and not markup))
    return out


def mail_texts(msg):
    try:
        body = msg.get_body(preferencelist=("plain",))
        text = body.get_content() if body else ""
    except (LookupError, ValueError, AttributeError):
        text = ""
    return text.split("\n-- \n")[0], email.utils.parseaddr(str(msg.get("From", "")))[1].lower()


def upload_input(path):
    """One uploaded file as {name, type, texts: [(text, sender)], capped, error}."""
    ext = os.path.splitext(path)[1].lower()
    inp = {"name": os.path.basename(path), "type": ext.lstrip(".") or "file", "texts": [], "capped": 0, "error": None}
    try:
        if ext == ".eml":
            with open(path, "rb") as f:
                inp["texts"] = [mail_texts(email.message_from_binary_file(f, policy=email.policy.default))]
        elif ext == ".mbox":
            box = mailbox.mbox(path, factory=lambda f: email.message_from_binary_file(f, policy=email.policy.default), create=False)
            msgs = list(box)
            inp["texts"], inp["capped"] = [mail_texts(m) for m in msgs[:MBOX_MAX]], max(0, len(msgs) - MBOX_MAX)
        elif ext in FILE_EXTS:
            paras = file_paragraphs(path, ext) or []
            blocks = "\n".join(t for t, prose in paras if prose) if ext == ".docx" else "\n".join(t for t, _ in paras)
            parts = blocks.split("\n") if ext == ".docx" else re.split(r"\n\s*\n", blocks)
            inp["texts"] = [(t, None) for t in parts]
    except (OSError, ValueError, zipfile.BadZipFile, mailbox.Error):
        pass
    inp["texts"] = [(t.strip(), s) for t, s in inp["texts"] if t.strip()]
    if not inp["texts"]:
        inp["error"] = "no_text"
    return inp


def expand(paths):
    for p in paths:
        if isinstance(p, str) and os.path.isdir(p):
            for d, dirs, files in os.walk(p):
                dirs.sort()
                yield from (os.path.join(d, f) for f in sorted(files) if os.path.splitext(f)[1].lower() in UPLOAD_EXTS)
        elif isinstance(p, str):
            yield p


# ---- onboarding ----------------------------------------------------------------------------------

MASK_RES = {"ja": [(re.compile(r"([\u4e00-\u9fff\u30a1-\u30fa\u30fc]{1,5})(?:さん|様|氏)"), "person"),
                   (re.compile(r"(株式会社[\u4e00-\u9fff\u30a1-\u30faA-Za-z]{1,10}|[\u4e00-\u9fff\u30a1-\u30faA-Za-z]{1,10}株式会社)"), "company")],
            "en": [(re.compile(r"\b(?:Mr|Mrs|Ms|Dr)\.? ([A-Z][a-z]+)"), "person"),
                   (re.compile(r"\b([A-Z][A-Za-z]+ (?:Inc|Ltd|Corp|LLC)\b\.?)"), "company")]}


def session_arg(sid):
    s = SESS.get(sid) if isinstance(sid, str) else None
    if s is None:
        return None, (404, {"error": "status_error_generic"})
    if cloud() and not S["signed_in"]:
        return None, (403, {"error": "status_error_signin"})
    return s, None


def left_out(s, text, n, sender, seen, counted):
    """Why an uploaded text is not counted, or None."""
    lang = s["lang"]
    if sender and s["picked"] and sender not in s["picked"]:
        return "sender"
    if n < (5 if lang == "en" else 20):
        return "short"
    if text_lang(text) not in (None, lang):
        return "not_ja" if lang == "ja" else "not_lang"
    if text in seen:
        return "dup"
    return "over_cap" if counted + n > UNITS[lang]["upload"]["cap"] else None


def upload_counts(s):
    """Counts the session's uploaded texts: what is counted, what is left out and why."""
    lang = s["lang"]
    excluded, seen, counted, used, boiler, files, senders = {}, set(), 0, [], 0, [], {}
    for inp in s["inputs"]:
        units = chars = 0
        for text, sender in inp["texts"]:
            quoted = [l for l in text.split("\n") if l.lstrip().startswith(">")]
            kept = "\n".join(l for l in text.split("\n") if not l.lstrip().startswith(">")).strip()
            boiler += len(quoted)
            n = count(kept, lang)
            units, chars = units + 1, chars + n
            if sender:
                senders[sender] = senders.get(sender, 0) + 1
            reason = left_out(s, kept, n, sender, seen, counted)
            seen.add(kept)
            if reason:
                excluded[reason] = excluded.get(reason, 0) + 1
            else:
                counted += n
                used.append(kept)
        files.append({"n": inp["n"], "name": inp["name"], "type": inp["type"], "units": units, "chars": chars,
                      "error": inp["error"]})
    return {"excluded": excluded, "counted": counted, "used": used, "boiler": boiler, "files": files, "senders": senders}


def session_view(s):
    t = UNITS[s["lang"]]
    v = {"id": s["id"], "use": s["use"], "route": s["route"], "pieces": [{"chars": p["chars"]} for p in s["pieces"]],
         "chars": s["chars"], "target": t["onb"]["target"], "lang": s["lang"], "unit": t["unit"], "started": s["started"],
         "limits": {"min_any": t["upload"]["min_any"], "write_route": t["upload"]["write_route"]}}
    if s["route"] == "upload":
        c = upload_counts(s)
        found = {}
        for text in c["used"]:
            for rx, kind in MASK_RES[s["lang"]]:
                for w in rx.findall(text):
                    found.setdefault(w, [kind, 0])[1] += 1
        items = [{"w": w, "k": k, "n": n, "kept": w in s["kept"]} for w, (k, n) in sorted(found.items(), key=lambda x: (-x[1][1], x[0]))]
        v.update(files=c["files"], mask_words=[{"w": w, "k": k} for w, k in s["mask_words"]],
                 stored_texts=(s["use"], s["lang"]) in S["stored"], fired_counted=s["fired_counted"])
        v["import"] = {"units": sum(f["units"] for f in c["files"]), "chars": sum(f["chars"] for f in c["files"]),
                       "counted_chars": c["counted"], "min_any": t["upload"]["min_any"], "min_full": t["upload"]["min_full"],
                       "cap": t["upload"]["cap"], "boiler_lines": c["boiler"], "excluded": c["excluded"],
                       "mbox_capped": sum(i["capped"] for i in s["inputs"]),
                       "senders": [{"addr": a, "n": n, "picked": a in s["picked"]} for a, n in sorted(c["senders"].items())],
                       "masked": {"n": sum(i["n"] for i in items if not i["kept"]), "kept": sum(i["kept"] for i in items),
                                  "more": max(0, len(items) - 20), "items": items[:20]}}
    return v


def api_onb_tasks(q, b):
    lang = q.get("lang") if q.get("lang") in LANGS else S["lang"]
    return dict(ONB_TEXT[lang], uses=[{"id": i, "label": l, "len": n} for i, l, n in ONB_USES[lang]], units=UNITS[lang])


def api_onb_start(q, b):
    if cloud() and not S["signed_in"]:
        return 403, {"error": "status_error_signin"}
    S["onb_n"] += 1
    sid = "onb-%s-%d" % (datetime.date.today().strftime("%Y%m%d"), 2100 + S["onb_n"])
    SESS[sid] = {"id": sid, "lang": b.get("lang") if b.get("lang") in LANGS else S["lang"], "use": "", "route": None,
                 "pieces": [], "chars": 0, "started": int(time.time()), "inputs": [], "next_n": 1, "picked": set(),
                 "kept": set(), "mask_words": [], "fired_counted": None, "train": None}
    return {"sid": sid}


def api_onb_session(q, b):
    s, err = session_arg(q.get("sid"))
    return err or session_view(s)


def api_onb_use(q, b):
    s, err = session_arg(b.get("sid"))
    if err:
        return err
    if b.get("use") not in [u[0] for u in ONB_USES[s["lang"]]] + ["general"]:
        return 400, {"error": "status_error_generic"}
    s["use"] = b["use"]
    return {"ok": True}


def api_onb_route(q, b):
    s, err = session_arg(b.get("sid"))
    if err:
        return err
    if b.get("route") not in ("write", "upload"):
        return 400, {"error": "status_error_generic"}
    s["route"] = b["route"]
    return session_view(s)


def api_onb_piece(q, b):
    s, err = session_arg(b.get("sid"))
    if err:
        return err
    text, t = b.get("text"), UNITS[s["lang"]]["onb"]
    n = count(text, s["lang"]) if isinstance(text, str) else 0
    if n < t["piece_min"]:
        return 400, {"error": "input_too_short"}
    s["route"] = s["route"] or "write"
    s["pieces"].append({"task": b.get("task"), "scene": b.get("scene"), "chars": n, "sec": b.get("sec")})
    s["chars"] += n
    if s["chars"] >= t["target"] and not s["train"]:
        s["refused"] = train_refusal(s)                   # the write route trains by itself, if /api/train would
        if not s["refused"]:
            start_train(s, False)
    return {"ok": True, "chars": s["chars"], "target": t["target"], "n": len(s["pieces"])}


def api_onb_import(q, b):
    """Reads the files outside the lock (a big folder takes a while), then adds them."""
    paths, paste = b.get("paths"), b.get("paste")
    with LOCK:
        s, err = session_arg(b.get("sid"))
        if err:
            return err
    if not isinstance(paths, list):
        return 400, {"error": "status_error_generic"}
    inputs = [upload_input(p) for p in expand(paths)]
    if isinstance(paste, str) and paste.strip():
        inputs.append({"name": None, "type": "paste", "capped": 0, "error": None,
                       "texts": [(t.strip(), None) for t in re.split(r"\n\s*\n", paste.replace("\r\n", "\n")) if t.strip()]})
    with LOCK:
        for inp in inputs:
            inp["n"], s["next_n"] = s["next_n"], s["next_n"] + 1
            s["inputs"].append(inp)
        s["route"] = "upload"
        return session_view(s)


def api_onb_remove(q, b):
    s, err = session_arg(b.get("sid"))
    if err:
        return err
    if not any(i["n"] == b.get("n") for i in s["inputs"]):
        return 400, {"error": "status_error_generic"}
    s["inputs"] = [i for i in s["inputs"] if i["n"] != b.get("n")]
    return session_view(s)


def api_onb_senders(q, b):
    s, err = session_arg(b.get("sid"))
    if err:
        return err
    pick = b.get("pick")
    if not isinstance(pick, list):
        return 400, {"error": "status_error_generic"}
    s["picked"] = {p.lower() for p in pick if isinstance(p, str)}
    return session_view(s)


def api_onb_mask(q, b):
    s, err = session_arg(b.get("sid"))
    if err:
        return err
    op, w, k = b.get("op"), b.get("w"), b.get("k")
    word = w.strip() if isinstance(w, str) else ""
    if op == "find":
        return {"n": sum(t.count(word) for i in s["inputs"] for t, _ in i["texts"]) if word else 0}
    if op in ("keep", "unkeep", "word_add", "word_remove") and not word:
        return 400, {"error": "status_error_generic"}
    if op == "keep":
        s["kept"].add(word)
    elif op == "unkeep":
        s["kept"].discard(word)
    elif op == "word_add":
        if len(word) > 40:
            return 400, {"error": "status_error_generic"}
        s["mask_words"] = [x for x in s["mask_words"] if x[0] != word] + [(word, k if k == "company" else "name")]
    elif op == "word_remove":
        s["mask_words"] = [x for x in s["mask_words"] if x[0] != word]
    elif op != "show":
        return 400, {"error": "status_error_generic"}
    return session_view(s)


# ---- training ------------------------------------------------------------------------------------

def start_train(s, use_stored):
    if s["route"] == "upload":
        c = upload_counts(s)
        n_in = sum(len(i["texts"]) for i in s["inputs"])
        sel = {"units_in": n_in, "units_used": len(c["used"]), "chars_used": c["counted"],
               "dropped": {m: c["excluded"][r] for r, m in (("short", "short_or_long"), ("not_ja", "not_ja"), ("not_lang", "not_lang"),
                                                              ("dup", "twin"), ("over_cap", "over_budget")) if r in c["excluded"]}}
        s["fired_counted"] = c["counted"]
    else:
        sel = {"units_in": len(s["pieces"]), "units_used": len(s["pieces"]), "chars_used": s["chars"], "dropped": {}}
    s["train"] = {"state": "running", "reads": 0, "t0": time.time(), "use_stored": use_stored, "fail": take_fail(),
                  "selection": sel, "error": None}


def api_train(q, b):
    s, err = session_arg(b.get("sid"))
    if err:
        return err
    if s["train"] and s["train"]["state"] == "running":
        return 409, {"error": "train_running"}
    key = train_refusal(s)
    if key:
        return 403, {"error": key}
    if b.get("retry") is True and s["train"] and s["train"]["state"] == "failed":
        start_train(s, s["train"]["use_stored"])          # goes on from the failed run
        return {"ok": True}
    use_stored = b.get("use_stored") is True
    if use_stored and (s["use"], s["lang"]) not in S["stored"]:
        return 400, {"error": "no_stored_texts"}
    have = upload_counts(s)["counted"] if s["route"] == "upload" else s["chars"]
    if not use_stored and (have < UNITS[s["lang"]]["upload"]["min_any"] if s["route"] == "upload" else have <= 0):
        return 400, {"error": "upload_too_little"}
    start_train(s, use_stored)
    return {"ok": True}


def train_done(s):
    """Counts a done training against the allowances and adds its style, the one in use from now; in a
    trial, its candidates (the first one in use)."""
    today, use, n = datetime.date.today(), s["use"] or "general", TRIAL_CANDIDATES if trial() else 1
    remake = {"use": use, "lang": s["lang"]} in allowance()["styles"]["held"]
    S["trainings"].append({"at": time.time(), "use": use, "lang": s["lang"],
                           "retrain": remake and len(S["trainings"]) >= TRAIN_INCLUDED})   # past the plan's: a bought one
    S["stored"].add((s["use"], s["lang"]))
    sids = ["style-%s-%d" % (today.strftime("%Y%m%d"), len(S["trainings"])) + ("-%d" % i if trial() else "")
            for i in range(1, n + 1)]
    S["profiles"] += [{"sid": sid, "date": today.isoformat(), "use": use, "lang": s["lang"]} for sid in sids]
    if trial():                                           # the newest training's candidates come first
        S["candidates"][:0] = [{"profile": sid, "n": i, "training": s["id"], "date": today.isoformat(), "use": use}
                               for i, sid in enumerate(sids, 1)]
    S["profile"] = sids[0]


def api_train_status(q, b):
    s = SESS.get(q.get("sid", ""))
    if s is None:
        return 404, {"error": "status_error_generic"}
    t = s["train"]
    if t is None:                                         # not started, or refused at the write route's start
        return dict({"state": "none", "sid": s["id"]}, **({"error": s["refused"]} if s.get("refused") else {}))
    if t["state"] == "running":
        t["reads"] += 1
        if t["reads"] >= max(1, int(CFG["train_polls"])):
            if t["fail"]:
                t.update(state="failed", error=t["fail"])
            else:
                t["state"] = "done"
                train_done(s)
            S["last_train"] = t["state"]
            t["elapsed"] = round(time.time() - t["t0"], 1)
    v = {"state": t["state"], "sid": s["id"], "stage": ("select", "train", "save")[min(t["reads"], 3) - 1] if t["reads"] else "select",
         "elapsed_sec": t.get("elapsed", round(time.time() - t["t0"], 1)), "use_stored": t["use_stored"], "log_tail": ""}
    if t["state"] == "done":
        v["selection"] = t["selection"]
    if t["state"] == "failed":
        v.update(error=t["error"], retry=t["error"] not in ("upload_too_little", "training_purged"))
    return v


# ---- files ---------------------------------------------------------------------------------------

def files_running():
    return bool(S["files_job"] and S["files_job"]["state"] == "running")


def plan_file(path, lang, too_many):
    name, ext = os.path.basename(path), os.path.splitext(path)[1].lower()
    row = {"path": path, "name": name, "ext": ext, "out_ext": ext if ext in FILE_EXTS else "", "chars": 0,
           "paragraphs": 0, "write_paragraphs": 0, "presses": 0, "unchanged": False, "error": None}
    paras = None
    if too_many:
        row["error"] = "files_error_too_many"
    elif ext not in FILE_EXTS:
        row["error"] = "files_error_unsupported"
    elif not os.path.isfile(path):
        row["error"] = "files_error_unreadable"
    elif os.path.getsize(path) > MAX_FILE_BYTES:
        row["error"] = "files_error_too_big"
    else:
        paras = file_paragraphs(path, ext)
        prose = "\n".join(t for t, p in paras or [] if p)
        if paras is None:
            row["error"] = "files_error_unreadable"
        elif text_lang(prose) not in (None, lang):
            row["error"] = "input_not_writing_lang"
        else:
            chars = count(prose, lang)
            row.update(paragraphs=sum(bool(t.strip()) for t, _ in paras), write_paragraphs=sum(p for _, p in paras),
                       chars=chars, presses=math.ceil(chars / CFG["split_units"][lang]), unchanged=chars == 0)
    return row, paras


def plan_files(paths, lang):
    paths = [p for p in paths if isinstance(p, str)]
    return [plan_file(p, lang, i >= MAX_FILES) for i, p in enumerate(paths)]


def api_files_plan(q, b):
    paths, lang = b.get("paths"), b.get("lang") if b.get("lang") in LANGS else S["lang"]
    with LOCK:
        if files_running():
            return 409, {"error": "busy"}
        key = refusal()
        if key:
            return 403, {"error": key}
    if not isinstance(paths, list):
        return 400, {"error": "status_error_generic"}
    rows = [r for r, _ in plan_files(paths, lang)]
    ok = [r for r in rows if not r["error"]]
    v = {"files": rows, "total_chars": sum(r["chars"] for r in ok), "total_presses": sum(r["presses"] for r in ok),
         "est_sec": sum(r["presses"] for r in ok) * SEC_PER_PART}
    with LOCK:
        if cloud():
            v["remaining"] = quota_left()
        if trial():
            v["trial_left"] = max(0, trial()["limit"] - trial()["used"])
    return v


def api_files_plan_cancel(q, b):
    return {}                                             # plans are read at once; nothing to stop


def api_files_start(q, b):
    paths, lang = b.get("paths"), b.get("lang") if b.get("lang") in LANGS else S["lang"]
    if not isinstance(paths, list):
        return 400, {"error": "status_error_generic"}
    planned = [(r, p) for r, p in plan_files(paths, lang) if not r["error"]]
    with LOCK:
        if files_running():
            return 409, {"error": "busy"}
        key = refusal()
        if key:
            return 403, {"error": key}
        if not planned:
            return 400, {"error": "files_error_no_job"}
        sfx = lambda k, d: b.get(k) if isinstance(b.get(k), str) and b.get(k) else d
        rows = []
        for r, paras in planned:
            prose = [i for i, (_, p) in enumerate(paras) if p]
            lines = [paras[i][0] for i in prose]
            groups = [prose[a:z] for a, z in split_parts(lines, lang, r["presses"])] if r["presses"] else []
            rows.append(dict(r, paras=paras, groups=groups, presses=len(groups), state="waiting", done=0, ticks=0,
                             out_path=None))
        S["files_job"] = {"state": "running", "error": None, "rows": rows, "lang": lang, "fail": take_fail(),
                          "suffix": sfx("suffix", "_rewritten"), "suffix_partial": sfx("suffix_partial", "_partial")}
        return {"ok": True}


def save_file(row, lang, suffix, upto):
    """Writes the rewrite of the first `upto` presses next to the input; the path, or None on failure."""
    done = {i for g in row["groups"][:upto] for i in g}
    paras = [rewrite_line(t, lang) if i in done else t for i, (t, _) in enumerate(row["paras"])]
    stem = os.path.splitext(row["path"])[0]
    for k in range(1, 1000):
        out = "%s%s%s%s" % (stem, suffix, "" if k == 1 else " (%d)" % k, row["out_ext"])
        try:
            if row["ext"] == ".docx":
                write_docx(out, paras)
            else:
                with open(out, "x", encoding="utf-8", newline="\n") as f:
                    f.write("\n".join(paras))
            return out
        except FileExistsError:
            continue
        except OSError:
            return None
    return None


def files_step(fj):
    """One /api/files/job read of a running job."""
    row = next((r for r in fj["rows"] if r["state"] in ("waiting", "running")), None)
    if row and row["state"] == "waiting":
        row["state"] = "saved" if not row["presses"] else "running"
    elif row:
        row["ticks"] += 1
        if row["ticks"] >= polls():
            row["ticks"] = 0
            last = row["done"] == row["presses"] - 1
            units = count("\n".join(row["paras"][i][0] for i in row["groups"][row["done"]]), fj["lang"])
            fail = fj["fail"] if last else None
            short = fail or charge(units)
            if short:
                return end_files(fj, row, short)
            row["done"] += 1
            if last:
                row["out_path"] = save_file(row, fj["lang"], fj["suffix"], row["presses"])
                if row["out_path"]:
                    row["state"] = "saved"
                else:
                    row.update(state="failed", error="files_error_save_failed")
    if all(r["state"] not in ("waiting", "running") for r in fj["rows"]):
        fj["state"] = "done"


def end_files(fj, row, key):
    row.update(state="failed", error=key)
    for r in fj["rows"]:
        if r["state"] == "waiting":
            r["state"] = "skipped"
    fj.update(state="error", error=key)


def stop_files(fj):
    for r in fj["rows"]:
        if r["state"] == "running" and r["done"]:
            r["out_path"] = save_file(r, fj["lang"], fj["suffix_partial"], r["done"])
            r["state"] = "partial" if r["out_path"] else "failed"
        elif r["state"] in ("waiting", "running"):
            r["state"] = "skipped" if r["state"] == "waiting" else "stopped"
    fj["state"] = "stopped"


def api_files_job(q, b):
    fj = S["files_job"]
    if not fj:
        return {"state": "idle", "error": None, "total_files": 0, "done_files": 0, "partial": 0, "files": []}
    if fj["state"] == "running":
        files_step(fj)
    keys = ("path", "name", "state", "out_path", "unchanged", "error")
    rows = [dict({k: r[k] for k in keys}, piece=1 if r["state"] == "running" else 0, pieces=1 if r["state"] == "running" else 0,
                 part=min(r["done"] + 1, r["presses"]) if r["state"] == "running" else r["done"], parts=r["presses"],
                 dropped_counted=False) for r in fj["rows"]]
    return {"state": fj["state"], "error": fj["error"], "total_files": len(rows),
            "done_files": sum(r["state"] in ("saved", "partial") for r in rows),
            "partial": sum(r["state"] == "partial" for r in rows), "files": rows}


def api_files_cancel(q, b):
    if files_running():
        stop_files(S["files_job"])
    return {}


def api_files_clear(q, b):
    if files_running():
        return 409, {"error": "busy"}
    S["files_job"] = None
    return {}


# ---- control endpoints (tests only) -------------------------------------------------------------

def api_stub_set(q, b):
    if "engine" in b and b["engine"] not in ("cloud", "local"):
        return 400, {"error": "engine must be cloud or local"}
    for k in ("signed_in", "entitled"):
        if k in b and type(b[k]) is not bool:
            return 400, {"error": k + " must be a bool"}
    quota = b.get("quota", {})
    if not isinstance(quota, dict) or any(k not in ("limit", "used", "extra") or type(v) is not int or v < 0 for k, v in quota.items()):
        return 400, {"error": "quota takes limit, used, extra (ints >= 0)"}
    if "inbox" in b and not isinstance(b["inbox"], str) or "fail_next" in b and not isinstance(b["fail_next"], (str, type(None))):
        return 400, {"error": "inbox and fail_next are strings"}
    counts = lambda v, keys: isinstance(v, dict) and all(k in keys and type(n) is int and n >= 0 for k, n in v.items())
    if "trial" in b and b["trial"] is not None and not (counts(b["trial"], ("limit", "used")) and b["trial"].get("limit", 0) > 0):
        return 400, {"error": "trial takes limit (> 0) and used, or null"}
    if not counts(b.get("bought", {}), ("retrain", "extra_use")):
        return 400, {"error": "bought takes retrain, extra_use (ints >= 0)"}
    S.update({k: b[k] for k in ("engine", "signed_in", "entitled", "fail_next") if k in b})
    if quota:
        S["quota"].update(quota, seen=False)
    if "trial" in b:
        S["trial"] = b["trial"] and {"limit": b["trial"]["limit"], "used": b["trial"].get("used", 0)}
    for kind, n in b.get("bought", {}).items():
        S["bought"][kind] += n
        S["bought_at"][kind] = time.time()
    if b.get("inbox"):
        S["inbox"].append({"text": b["inbox"], "form": "draft"})
    if "signed_in" in b:
        S["browser"] = "done" if b["signed_in"] and S["browser"] == "waiting" else S["browser"]
    return {k: S[k] for k in ("engine", "signed_in", "entitled", "fail_next", "trial", "bought")} | {
        "quota": {k: S["quota"][k] for k in ("limit", "used", "extra")}, "inbox": len(S["inbox"])}


def api_stub_browser_done(q, b):
    S["signed_in"], S["browser"] = True, "done"
    return {"ok": True}


def api_stub_die(q, b):
    threading.Timer(0.2, os._exit, (1,)).start()       # a crash, once the answer is out
    return {}


# ---- HTTP ----------------------------------------------------------------------------------------

ROUTES = {
    ("GET", "/api/status"): api_status, ("POST", "/api/load"): api_load, ("POST", "/api/unload"): api_unload,
    ("POST", "/api/warmup"): api_warmup, ("POST", "/api/quit"): api_quit,
    ("POST", "/api/rewrite"): api_rewrite, ("GET", "/api/rewrite/plan"): api_plan, ("GET", "/api/result"): api_result,
    ("POST", "/api/cancel"): api_cancel, ("POST", "/api/again"): api_again, ("POST", "/api/redo"): api_redo,
    ("POST", "/api/rewrite/resume"): api_resume, ("POST", "/api/output"): api_output,
    ("GET", "/api/history"): api_history, ("POST", "/api/history/clear"): api_history_clear,
    ("POST", "/api/inbox"): api_inbox_put, ("POST", "/api/inbox/take"): api_inbox_take,
    ("POST", "/api/profile"): api_profile, ("GET", "/api/account"): api_account,
    ("POST", "/api/account/browser/start"): api_browser_start, ("GET", "/api/account/browser/status"): api_browser_status,
    ("POST", "/api/account/browser/cancel"): api_browser_cancel, ("POST", "/api/account/logout"): api_logout,
    ("POST", "/api/account/signup"): api_signup, ("POST", "/api/account/verify"): api_signup,
    ("POST", "/api/quota/seen"): api_quota_seen, ("POST", "/api/quota/refresh"): api_quota_refresh,
    ("GET", "/api/guide"): api_guide, ("GET", "/api/kp/schema"): api_kp_schema, ("POST", "/api/kp/assemble"): api_kp_assemble,
    ("GET", "/api/kp/values"): api_kp_values, ("POST", "/api/kp/values"): api_kp_values_save,
    ("GET", "/api/onb/tasks"): api_onb_tasks, ("POST", "/api/onb/start"): api_onb_start,
    ("GET", "/api/onb/session"): api_onb_session, ("POST", "/api/onb/use"): api_onb_use,
    ("POST", "/api/onb/route"): api_onb_route, ("POST", "/api/onb/piece"): api_onb_piece,
    ("POST", "/api/onb/import"): api_onb_import, ("POST", "/api/onb/import/remove"): api_onb_remove,
    ("POST", "/api/onb/import/senders"): api_onb_senders, ("POST", "/api/onb/mask"): api_onb_mask,
    ("POST", "/api/train"): api_train, ("GET", "/api/train/status"): api_train_status,
    ("POST", "/api/files/plan"): api_files_plan, ("POST", "/api/files/plan/cancel"): api_files_plan_cancel,
    ("POST", "/api/files/start"): api_files_start, ("GET", "/api/files/job"): api_files_job,
    ("POST", "/api/files/cancel"): api_files_cancel, ("POST", "/api/files/clear"): api_files_clear,
    ("POST", "/api/stub/set"): api_stub_set, ("POST", "/api/stub/browser_done"): api_stub_browser_done,
    ("POST", "/api/stub/die"): api_stub_die,
}
READS_FILES = {api_onb_import, api_files_plan, api_files_start}   # take the lock themselves
QUIET = {("GET", "/api/status"), ("GET", "/api/result"), ("GET", "/api/files/job"), ("GET", "/api/train/status")}


class Handler(BaseHTTPRequestHandler):
    server_version = "StandInEngine/1"

    def do_GET(self):
        self.serve("GET")

    def do_POST(self):
        self.serve("POST")

    def serve(self, method):
        url = urlsplit(self.path)
        try:
            raw = self.body()
        except ValueError:
            return self.reply(400, {"error": "status_error_generic"})
        sent = (self.headers.get("X-ZALVAREN-Style-Key") or "").encode("utf-8")
        if KEY is not None and not hmac.compare_digest(sent, KEY.encode("utf-8")):
            return self.reply(401, {"error": "status_error_generic"})
        try:
            body = json.loads(raw.decode("utf-8")) if raw.strip() else {}
        except (UnicodeDecodeError, ValueError):
            body = None
        if not isinstance(body, dict):
            return self.reply(400, {"error": "status_error_generic"})
        fn = ROUTES.get((method, url.path))
        if fn is None:
            return self.reply(404, {"error": "status_error_generic"})
        q = {k: v[-1] for k, v in parse_qs(url.query).items()}
        try:
            if fn in READS_FILES:
                res = fn(q, body)
            else:
                with LOCK:
                    res = fn(q, body)
        except Exception:
            traceback.print_exc()
            res = 500, {"error": "status_error_generic"}
        code, obj = res if isinstance(res, tuple) else (200, res)
        if (method, url.path) not in QUIET or code != 200:
            print("%s %s -> %d" % (method, self.path, code), flush=True)
        self.reply(code, obj)

    def body(self):
        """The request body, with Content-Length or chunked (.NET's JsonContent sends it chunked)."""
        if "chunked" not in (self.headers.get("Transfer-Encoding") or "").lower():
            return self.rfile.read(int(self.headers.get("Content-Length") or 0))
        raw = b""
        while True:
            size = int(self.rfile.readline().split(b";")[0].strip() or b"0", 16)
            if size == 0:
                while self.rfile.readline().strip():       # trailers, up to the blank line
                    pass
                return raw
            raw += self.rfile.read(size)
            self.rfile.readline()

    def reply(self, code, obj):
        data = json.dumps(obj, ensure_ascii=False).encode("utf-8")
        self.send_response(code)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.send_header("Cache-Control", "no-store")
        self.send_header("Connection", "close")
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, fmt, *args):
        pass


def init_state():
    lang = CFG["lang"] if CFG["lang"] in LANGS else "ja"
    S.clear()
    S.update(engine=CFG["engine"] if CFG["engine"] in ("cloud", "local") else "local", lang=lang,
             state="idle", load_reads=0, signed_in=False, entitled=False, email="someone@example.com", browser="idle",
             quota={"limit": 100000, "used": 0, "extra": 0, "seen": False}, inbox=[], fail_next=None,
             profiles=[{"sid": "style-base", "date": datetime.date.today().isoformat(), "use": "general", "lang": lang}],
             profile="style-base", trainings=[], last_train=None, candidates=[], trial=None,
             bought={"retrain": 0, "extra_use": 0}, bought_at={}, stored=set(), kp_values={}, onb_n=0, files_job=None)
    if CFG["load_on_start"]:
        api_load({}, {})


def write_port(path, port):
    folder = os.path.dirname(os.path.abspath(path))
    os.makedirs(folder, exist_ok=True)
    tmp = os.path.join(folder, ".%s.%d.tmp" % (os.path.basename(path), os.getpid()))
    with open(tmp, "w") as f:
        f.write(str(port))
    os.replace(tmp, path)


def main(argv=None):
    global KEY, PORT, MOCK, SERVER
    ap = argparse.ArgumentParser(description="Stand-in for the app's bundled engine (no model).")
    ap.add_argument("--config", default=os.path.join(os.path.dirname(os.path.abspath(__file__)), "config.json"))
    ap.add_argument("--state-dir", default=os.environ.get("ZALVAREN_STYLE_STATE_DIR"))
    ap.add_argument("--port-file")
    ap.add_argument("--key-file")
    ap.add_argument("--port", type=int, default=0)
    ap.add_argument("--mock", action="store_true")
    args, unknown = ap.parse_known_args(argv)
    if unknown:
        print("ignoring " + " ".join(unknown), flush=True)
    try:
        with open(args.config, encoding="utf-8") as f:
            cfg = json.load(f)
        CFG.update(cfg, split_units=dict(CFG["split_units"], **cfg.get("split_units", {})))
    except FileNotFoundError:
        print("no config at %s; defaults used" % args.config, flush=True)
    except (OSError, ValueError) as e:
        print("config %s unreadable: %s" % (args.config, e), file=sys.stderr, flush=True)
        return 2
    if args.state_dir:
        os.makedirs(args.state_dir, exist_ok=True)
    if args.key_file:
        try:
            KEY = open(args.key_file, encoding="utf-8").read().strip()
        except OSError as e:
            print("key file unreadable: %s" % e, file=sys.stderr, flush=True)
            return 2
        if not KEY:
            print("key file %s is empty" % args.key_file, file=sys.stderr, flush=True)
            return 2
    MOCK = args.mock
    init_state()
    SERVER = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    SERVER.daemon_threads, SERVER.block_on_close = True, False   # never wait on a request to exit
    PORT = SERVER.server_address[1]
    if args.port_file:
        write_port(args.port_file, PORT)
    print("listening on 127.0.0.1:%d" % PORT, flush=True)
    try:
        SERVER.serve_forever(poll_interval=0.2)
    except KeyboardInterrupt:
        pass
    SERVER.server_close()
    print("quit", flush=True)
    sys.stdout.flush()
    os._exit(0)


if __name__ == "__main__":
    sys.exit(main())
