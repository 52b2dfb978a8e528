(function () {
  var initial = window.DalvaTraInitial, config = initial.config, token = initial.token, timer;
  var modules = ["track", "class", "relative", "standings", "lapTimes", "lapHistory"];
  var panelKeys = ["BLANK", "TC", "TC2", "TCSLIP", "ABS", "BB", "BB-MIG", "BMIG", "MAP", "MAP-REGEN", "MIX", "SHAPE", "EPWR", "EBRK", "TURBO",
    "BOOST", "MGUK", "ERS", "SoC", "ARB", "FARB", "RARB", "WJ", "DIFF", "DIFF ENTRY", "DIFF MID", "DIFF EXIT", "OIL P", "OIL T"];
  var choices = { driverSymbol: ["Nationality", "Car symbol", "Car number", "None"], lowFuelBasis: ["Remaining laps", "Remaining fuel"] };
  function el(tag, props, children) {
    var node = document.createElement(tag);
    Object.keys(props || {}).forEach(function (k) { node[k] = props[k]; });
    (children || []).forEach(function (c) { node.appendChild(typeof c === "string" ? document.createTextNode(c) : c); });
    return node;
  }
  function select(options, value, onchange) {
    var s = el("select", {}, options.map(function (o) { return el("option", { value: o, textContent: o === "" ? "-" : o }); }));
    s.value = value; s.onchange = function () { onchange(s.value); };
    return s;
  }
  function post(path, body) {
    return fetch(path, { method: "POST", headers: { "Content-Type": "application/json", "X-DalvaTra-Token": token }, body: JSON.stringify(body) });
  }
  function settings() {
    var table = document.getElementById("settings"), values = config.global.settings;
    table.textContent = "";
    Object.keys(values).forEach(function (key) {
      var value = values[key], input;
      if (choices[key]) input = select(choices[key], value, function (v) { values[key] = v; });
      else if (typeof value === "boolean") { input = el("input", { type: "checkbox", checked: value }); input.onchange = function () { values[key] = input.checked; }; }
      else if (typeof value === "number") { input = el("input", { type: "number", step: "any", value: value }); input.onchange = function () { values[key] = Number(input.value); }; }
      else if (key === "idleImage") {
        var file = el("input", { type: "file", accept: "image/png,image/jpeg,image/webp" });
        var clear = el("button", { textContent: "Clear", onclick: function () { values[key] = ""; settings(); } });
        file.onchange = function () {
          var reader = new FileReader();
          reader.onload = function () { values[key] = reader.result; settings(); };
          if (file.files[0]) reader.readAsDataURL(file.files[0]);
        };
        input = el("span", {}, [value ? el("img", { src: value, height: 40 }) : "none", " ", file, clear]);
      }
      else if (/^#[0-9a-fA-F]{6}$/.test(value)) { input = el("input", { type: "color", value: value }); input.onchange = function () { values[key] = input.value; }; }
      else { input = el("input", { type: "text", value: value }); input.onchange = function () { values[key] = input.value; }; }
      input.id = "setting-" + key;
      table.appendChild(el("tr", {}, [el("th", { textContent: key }), el("td", {}, [input])]));
    });
  }
  function moduleSides() {
    var box = document.getElementById("modules");
    box.textContent = "";
    ["left", "right"].forEach(function (side) {
      var entry = config.global.modules[side];
      var row = el("p", {}, [el("strong", { textContent: side + ": " })]);
      modules.forEach(function (m) {
        var check = el("input", { type: "checkbox", checked: entry.active.indexOf(m) >= 0 });
        check.onchange = function () {
          entry.active = modules.filter(function (x) { return x === m ? check.checked : entry.active.indexOf(x) >= 0; });
          moduleSides();
        };
        row.appendChild(el("label", {}, [check, m]));
      });
      row.appendChild(el("label", {}, ["default ", select(entry.active, entry["default"], function (v) { entry["default"] = v; })]));
      box.appendChild(row);
    });
  }
  function panels() {
    var table = document.getElementById("panels");
    table.textContent = "";
    ["default"].concat(Object.keys(initial.cars)).forEach(function (car) {
      var entry = config.cars[car] || { left: [], right: [] };
      var cells = [el("th", { textContent: car === "default" ? "default" : initial.cars[car] + " (" + car + ")" })];
      ["left", "right"].forEach(function (side) {
        var cell = el("td", {}, [side + " "]);
        for (var i = 0; i < 5; i++) (function (i) {
          cell.appendChild(select([""].concat(panelKeys), entry[side][i] || "", function (v) {
            var list = entry[side].slice(0, 5); list[i] = v;
            entry[side] = list.filter(function (k) { return k; });
            config.cars[car] = entry;
            panels();
          }));
        })(i);
        cells.push(cell);
      });
      table.appendChild(el("tr", {}, cells));
    });
  }
  function save() {
    var status = document.getElementById("status");
    status.className = ""; status.textContent = "Saving...";
    post("/api/config", config).then(function (response) {
      if (!response.ok) { status.className = "refused"; status.textContent = "Refused: the settings were not accepted (" + response.status + ")."; return; }
      return response.json().then(function (answer) {
        status.textContent = answer.saved ? "Saved." : "Applied; saving automatically, retry pending.";
        return fetch("/api/config").then(function (r) { return r.json(); }).then(function (current) { config = current.config; render(); });
      });
    }).catch(function () { status.className = "refused"; status.textContent = "Not saved: DalvaTra is not reachable."; });
  }
  function update() {
    fetch("/api/update").then(function (r) { return r.json(); }).then(function (u) {
      var text = "Installed " + u.installedVersion + " (build " + u.installedBuild + "); release check: " + u.status;
      if (u.latestVersion) text += ", latest " + u.latestVersion + " (build " + u.latestBuild + ")";
      if (u.operation) text += "; install: " + u.operation + (u.busy ? " " + u.progress + "%" : "");
      if (u.errorCode) text += " (" + u.errorCode + ")";
      document.getElementById("update").textContent = text;
      document.getElementById("install").disabled = u.status !== "available" || !u.canInstall || u.busy;
      document.getElementById("dismiss").disabled = u.busy || !u.operation;
      clearTimeout(timer); timer = setTimeout(update, u.busy || u.status === "checking" ? 1000 : 15000);
    }).catch(function () { clearTimeout(timer); timer = setTimeout(update, 15000); });
  }
  function render() { settings(); moduleSides(); panels(); }
  document.addEventListener("DOMContentLoaded", function () {
    render();
    document.getElementById("save").onclick = save;
    document.getElementById("install").onclick = function () {
      if (confirm("Install the update? SimHub will close and restart.")) post("/api/update/install", { confirmRestart: true }).then(update);
    };
    document.getElementById("dismiss").onclick = function () { post("/api/update/dismiss", {}).then(update); };
    update();
  });
})();
