(function () {
  var initial = window.DalvaTraInitial, config = initial.config, token = initial.token, revision = null;
  var ledCount = 15;
  function $(id) { return document.getElementById(id); }
  function number(v, digits) { return v === null || v === undefined ? "-" : Number(v).toFixed(digits); }
  function time(v) {
    if (v === null || v === undefined || v <= 0) return "-";
    var minutes = Math.floor(v / 60), seconds = v - minutes * 60;
    return minutes + ":" + (seconds < 10 ? "0" : "") + seconds.toFixed(3);
  }
  function clock(v) {
    if (v === null || v === undefined) return "-";
    var h = Math.floor(v / 3600), m = Math.floor(v % 3600 / 60), s = Math.floor(v % 60);
    return (h ? h + ":" + (m < 10 ? "0" : "") : "") + m + ":" + (s < 10 ? "0" : "") + s;
  }
  function symbol(driver) {
    switch (config.global.settings.driverSymbol) {
      case "Nationality": return (driver.country || "").toUpperCase();
      case "Car symbol": return driver.brand || "";
      case "Car number": return driver.number ? "#" + driver.number : "";
      default: return "";
    }
  }
  function rows(table, head, items) {
    table.textContent = "";
    var tr = document.createElement("tr");
    head.forEach(function (h) { var th = document.createElement("th"); th.textContent = h; tr.appendChild(th); });
    table.appendChild(tr);
    items.forEach(function (item) {
      var row = document.createElement("tr");
      if (item.self) row.className = "self";
      item.cells.forEach(function (c) { var td = document.createElement("td"); td.textContent = c; row.appendChild(td); });
      table.appendChild(row);
    });
  }
  function driverRow(d, last) {
    return { self: d.self, cells: [d.pos || "-", symbol(d), (d.given ? d.given.charAt(0) + ". " : "") + (d.surname || d.id || ""), last(d)] };
  }
  function byPos(a, b) { return (a.rank || 0) - (b.rank || 0) || (a.pos || 999) - (b.pos || 999); }
  function module(side, s) {
    var name = s.selected[side], table = $(side + "Module"), standings = s.standingsDrivers || s.drivers || [];
    $(side + "Title").textContent = name;
    if (name === "track") rows(table, ["Track", ""], [
      { cells: ["Name", s.trackName || "-"] }, { cells: ["Layout", s.trackLayout || "-"] },
      { cells: ["Track temp", number(s.trackTemp, 1)] }, { cells: ["Sectors", (s.sectorPhases || []).join(" ")] }]);
    else if (name === "class") rows(table, ["Pos", "", "Driver", "Best"], standings.filter(function (d) { return d.classId === s.playerClass; }).sort(byPos).map(function (d) { return driverRow(d, function (x) { return time(x.best); }); }));
    else if (name === "relative") rows(table, ["Pos", "", "Driver", "Gap"], (s.drivers || []).filter(function (d) { return d.gap !== null; }).sort(function (a, b) { return a.gap - b.gap; }).map(function (d) { return driverRow(d, function (x) { return number(x.gap, 1); }); }));
    else if (name === "standings") rows(table, ["Pos", "", "Driver", "Best"], standings.slice().sort(byPos).map(function (d) { return driverRow(d, function (x) { return time(x.best); }); }));
    else if (name === "lapTimes") rows(table, ["Lap times", ""], [
      { cells: ["Last", time(s.lastTime) + (s.lastLapValid === false ? " (invalid)" : "")] }, { cells: ["Best", time(s.bestTime)] },
      { cells: ["Estimated", time(s.estimated)] }, { cells: ["Class best", time(s.classBest)] }]);
    else if (name === "lapHistory") rows(table, ["Lap", "Time", ""], (s.history || []).map(function (h) { return { cells: [h.lap, time(h.time), h.valid ? "" : "invalid"] }; }));
    else table.textContent = "";
  }
  function panels(side, s) {
    var chosen = config.cars[s.carId] || config.cars["default"], table = $(side + "Panels");
    var changed = (s.changes || []).map(function (c) { return c.key; });
    table.textContent = "";
    (chosen[side] || []).forEach(function (key) {
      var row = document.createElement("tr");
      if (changed.indexOf(key) >= 0) row.className = "changed";
      [key === "BLANK" ? "" : key, key === "BLANK" ? "" : number(s.panels[key], 1)].forEach(function (c) { var td = document.createElement("td"); td.textContent = c; row.appendChild(td); });
      table.appendChild(row);
    });
  }
  function leds(s) {
    var settings = config.global.settings, start = settings.rpmStart, pct = s.rpmPercent || 0, box = $("leds");
    var colours = [settings.rpmLow, settings.rpmLow, settings.rpmLow, settings.rpmLow, settings.rpmLow, settings.rpmMid, settings.rpmMid, settings.rpmMid, settings.rpmMid,
      settings.rpmHigh, settings.rpmHigh, settings.rpmHigh, settings.rpmRed1, settings.rpmRed2, settings.rpmRed3];
    if (box.children.length !== ledCount) for (var i = 0; i < ledCount; i++) box.appendChild(document.createElement("span"));
    for (var j = 0; j < ledCount; j++) box.children[j].style.background = pct >= start + (100 - start) * j / ledCount ? colours[j] : "";
  }
  function show(s) {
    var live = s.connection === "live";
    $("live").hidden = !live; $("idle").hidden = live;
    if (!live) {
      var image = config.global.settings.idleImage;
      $("idle").textContent = "";
      if (image) { var img = document.createElement("img"); img.src = image; $("idle").appendChild(img); }
      else $("idle").textContent = s.connection === "lost" ? "Connection lost" : "Waiting for iRacing";
      return;
    }
    leds(s);
    $("gear").textContent = s.gear;
    $("speed").textContent = number(s.speed, 0);
    $("delta").textContent = s.delta === null ? "-" : (s.delta > 0 ? "+" : "") + s.delta.toFixed(2);
    $("delta").className = s.deltaPhase || "normal";
    $("estimated").textContent = time(s.estimated);
    $("last").textContent = time(s.lastTime);
    $("best").textContent = time(s.bestTime);
    $("position").textContent = (s.position || "-") + " / " + s.classCount;
    $("lap").textContent = (s.lap || "-") + (s.lapTotal ? " / " + s.lapTotal : "");
    $("timeLeft").textContent = clock(s.timeLeft);
    $("fuel").textContent = number(s.fuel, 1) + " L";
    $("fuelLaps").textContent = number(s.fuelLaps, 1);
    $("fuelLaps").className = s.low ? "warn" : "";
    $("incidents").textContent = number(s.incidents, 0) + (s.incidentLimit ? " / " + s.incidentLimit : "");
    $("pit").textContent = s.pit ? "PIT LIMITER" : s.low ? "LOW FUEL" : "";
    ["left", "right"].forEach(function (side) { panels(side, s); module(side, s); });
  }
  function poll() {
    fetch("/api/state").then(function (r) { return r.json(); }).then(function (s) {
      if (revision !== null && s.revision !== revision)
        fetch("/api/config").then(function (r) { return r.json(); }).then(function (c) { config = c.config; });
      revision = s.revision;
      show(s);
    }).catch(function () { show({ connection: "lost" }); }).then(function () { setTimeout(poll, 250); });
  }
  function action(a) {
    fetch("/api/action", { method: "POST", headers: { "Content-Type": "application/json", "X-DalvaTra-Token": token }, body: JSON.stringify({ action: a }) });
  }
  document.addEventListener("DOMContentLoaded", function () {
    $("left").onclick = function () { action("A"); };
    $("right").onclick = function () { action("B"); };
    $("centre").onclick = function () { action("C"); };
    poll();
  });
})();
