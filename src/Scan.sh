# Runs on the box through "adb shell -T sh" with Android's sh and toybox. Prints one record a line,
# fields split by TAB: TOTAL, then PKG and HASH for every APK of user 0's packages, STAGE FILES,
# FILE for each indicator path that exists, HASH for readable files in /data/local/tmp, ERR for a
# file that can't be read or hashed, and DONE only when the whole run got through.
T=$(printf '\t')
hashes() {
  for alg in sha256 md5; do
    if [ -r "$2" ] && s=$(${alg}sum "$2" 2>/dev/null); then echo "HASH$T$1$T${s%% *}$T$2"
    else echo "ERR${T}файл не прочитан$T$2"; return; fi
  done
}
list=$(pm list packages -f --user 0) || exit 1
echo "TOTAL$T$(echo "$list" | grep -c '^package:')"
echo "$list" | while IFS= read -r line; do
  line=${line#package:}; pkg=${line##*=}; base=${line%=*}
  [ -n "$pkg" ] || continue
  echo "PKG$T$pkg$T$base"
  apks=$(pm path "$pkg") || { echo "ERR${T}путь пакета не получен$T$pkg"; continue; }
  echo "$apks" | while IFS= read -r apk; do hashes "$pkg" "${apk#package:}"; done
done
echo "STAGE${T}FILES"
for f in __IOC_PATHS__; do [ -e "$f" ] && echo "FILE$T$f"; done
for f in /data/local/tmp/* /data/local/tmp/.[!.]*; do [ -f "$f" ] && hashes - "$f"; done
echo DONE
