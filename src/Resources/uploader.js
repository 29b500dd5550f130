// GartaTra AjaxUploader client script, served by the resource handler with ?type=script.
// It reads the attributes that the server renders on the loader image, opens the file dialog,
// posts each file to the upload module and answers its CurrentUpload replies.
(function () {
	if (window.GartaTra_AjaxUploader_Initialize) return;
	var seq = 0;

	function format(msg, args) {
		return (msg || "").replace(/\{(\d)\}/g, function (m, i) { return args[i]; });
	}

	function Uploader(img) {
		var self = this;
		function attr(name) { return img.getAttribute(name); }
		var uniqueID = attr("UniqueID");
		var hidden = document.getElementsByName(uniqueID)[0];
		var button = document.getElementById(attr("InsertButtonID") || "");
		var progressCtrl = document.getElementById(attr("ProgressCtrlID") || "");
		var progressText = document.getElementById(attr("ProgressTextID") || "");
		var cancelButton = document.getElementById(attr("CancelButtonID") || "");
		var queuePanel = document.getElementById(attr("QueuePanelID") || "");
		var dropZone = document.getElementById(attr("DropZoneID") || "");
		var maxSizeKB = parseInt(attr("MaxSizeKB") || "0", 10);
		var extensions = attr("Extensions") ? attr("Extensions").toLowerCase().split(",") : null;
		var fileRegExp = attr("FileRegExp") ? new RegExp(attr("FileRegExp")) : null;
		var maxFiles = parseInt(attr("MaxFilesLimit") || "-1", 10);
		var uploadedCount = parseInt(attr("UploadedFileCount") || "0", 10);
		var manualStart = attr("ManualStartUpload") == "1";
		var queue = [], current = null, bar = null;

		if (!button) {
			button = document.createElement("button");
			button.type = "button";
			button.appendChild(document.createTextNode(attr("InsertText") || "Upload a file"));
			if (attr("InputboxCSSText")) button.style.cssText = attr("InputboxCSSText");
			img.parentNode.insertBefore(button, img.nextSibling);
		}
		// Refusal messages go beside the button: a rendered progress text is hidden with its panel between uploads.
		var message = document.createElement("span");
		button.parentNode.insertBefore(message, button.nextSibling);
		if (!progressText) progressText = message;
		if (attr("ShowProgressBar") == "1") {
			bar = document.createElement("div");
			bar.style.cssText = "width:0;height:" + (attr("BarHeight") || "20") + "px;background:" + (attr("ProgressBarColor") || "#4b8df8");
			var frame = document.createElement("div");
			frame.style.cssText = "display:none;width:" + (attr("PanelWidth") || "360") + "px;border:" + (attr("BorderStyle") || "1px solid #999");
			frame.appendChild(bar);
			progressText.parentNode.insertBefore(frame, progressText);
		}

		var input = document.createElement("input");
		input.type = "file";
		input.style.display = "none";
		if (attr("MultipleFilesUpload") == "1") input.multiple = true;
		if (attr("DialogAccept")) input.accept = attr("DialogAccept");
		img.parentNode.insertBefore(input, img);

		button.onclick = function () {
			if (attr("ButtonOnClickScript") && eval(attr("ButtonOnClickScript")) === false) return false;
			input.click();
			return false;
		};
		input.onchange = function () {
			self.addFiles(input.files);
			input.value = "";
		};
		if (cancelButton) cancelButton.onclick = function () {
			queue = [];
			if (current) current.xhr.abort();
			return false;
		};
		if (dropZone) {
			dropZone.ondragover = function () { return false; };
			dropZone.ondrop = function (e) { self.addFiles(e.dataTransfer.files); return false; };
		}
		if (manualStart) {
			var form = hidden.form;
			form.addEventListener("submit", function (e) {
				if (!queue.length) return;
				e.preventDefault();
				self.onBatchDone = function () { form.submit(); };
				self.next();
			});
		}

		function show(text, target) {
			target = target || progressText;
			target.innerHTML = "";
			target.appendChild(document.createTextNode(text));
			target.style.display = "";
			if (queuePanel) queuePanel.appendChild(document.createTextNode(text + "\n"));
		}
		function showProgress(uploading) {
			if (progressCtrl) progressCtrl.style.display = uploading ? "" : "none";
			if (bar) bar.parentNode.style.display = uploading ? "" : "none";
		}

		// Checks one file against the rendered limits and returns the message for a refused file.
		this.check = function (file) {
			var count = (hidden.value ? hidden.value.split("/").length : 0) + uploadedCount + queue.length;
			if (maxFiles > 0 && count >= maxFiles)
				return format(attr("MaxFilesLimitMsg"), [maxFiles]);
			if (maxSizeKB > 0 && file.size > maxSizeKB * 1024)
				return format(attr("FileTooLargeMsg"), [file.name, file.size, maxSizeKB + " KB"]);
			var ext = file.name.lastIndexOf(".") == -1 ? "" : file.name.substring(file.name.lastIndexOf(".") + 1).toLowerCase();
			if ((extensions && extensions.indexOf(ext) == -1) || (fileRegExp && !fileRegExp.test(file.name)))
				return format(attr("FileTypeNotSupportMsg") || "{0}: this file type is not supported.", [file.name, attr("Extensions")]);
			return null;
		};

		this.addFiles = function (files) {
			for (var i = 0; i < files.length; i++) {
				var error = self.check(files[i]);
				if (error) show(error, message);
				else queue.push(files[i]);
			}
			if (!manualStart) {
				self.onBatchDone = function () {
					if (attr("PostBackEventReference")) eval(attr("PostBackEventReference"));
				};
				if (!current) self.next();
			}
		};

		function uploadUrl(params) {
			var url = attr("UploadUrl") || location.href.split("#")[0];
			return url + (url.indexOf("?") == -1 ? "?" : "&") + "UseUploadModule=Dynamic&_Namespace=GartaTra" + params;
		}

		// Posts the next queued file. The reply is a script that calls window.parent.CurrentUpload,
		// which is this window when the reply is run here.
		this.next = function () {
			var file = queue.shift();
			if (!file) {
				current = null;
				showProgress(false);
				if (self.uploaded && self.onBatchDone) self.onBatchDone();
				self.uploaded = false;
				return;
			}
			var id = uniqueID + "_" + (++seq) + "_" + new Date().getTime();
			var params = "&_UploadID=" + encodeURIComponent(id) + "&_UploadControlID=" + encodeURIComponent(uniqueID)
				+ "&ContextValue=" + encodeURIComponent(attr("ContextValue") || "")
				+ (maxSizeKB > 0 ? "&_MaxSizeKB=" + maxSizeKB : "") + (attr("PageUpload") == "1" ? "&PageUpload=1" : "");
			var data = new FormData();
			data.append("file", file, file.name);
			var xhr = new XMLHttpRequest();
			current = { id: id, file: file, xhr: xhr };
			showProgress(true);
			show((attr("UploadingMsg") || "Uploading..") + " " + file.name);
			xhr.open("POST", uploadUrl(params), true);
			xhr.onreadystatechange = function () {
				if (xhr.readyState != 4) return;
				clearInterval(current.timer);
				var m = /<script[^>]*>(if\(window\.parent\.CurrentUpload\)[\s\S]*?)<\/script>/.exec(xhr.responseText || "");
				window.CurrentUpload = self;
				if (m) eval(m[1]);
				else if (xhr.status == 0) show(attr("CancelUploadMsg") || "Upload cancelled");
				else self.UploadError(id, "HTTP " + xhr.status, "");
				self.next();
			};
			xhr.send(data);
			if (attr("UploadModuleNotInstall") != "1") current.timer = setInterval(function () { self.checkStatus(id, file); }, 500);
		};

		// Asks the module how far the current upload has come.
		this.checkStatus = function (id, file) {
			var xhr = new XMLHttpRequest();
			xhr.open("POST", uploadUrl("&CheckUploadStatus=True&_UploadID=" + encodeURIComponent(id)), true);
			xhr.onreadystatechange = function () {
				if (xhr.readyState != 4 || !current || current.id != id || xhr.responseText.indexOf("JSON:") != 0) return;
				var status = eval("(" + xhr.responseText.substring(5) + ")");
				if (!status || !status.ContentLength) return;
				var percent = Math.floor(status.UploadedLength * 100 / status.ContentLength);
				if (bar) bar.style.width = percent + "%";
				if (attr("ShowProgressInfo") == "1") show((attr("UploadingMsg") || "Uploading..") + " " + file.name + " " + percent + "%");
			};
			xhr.send("");
		};

		this.UploadOK = function (id, guid, length) {
			hidden.value = hidden.value ? hidden.value + "/" + guid : guid;
			self.uploaded = true;
			show(current.file.name + " (" + current.file.size + " bytes)");
		};
		this.UploadError = function (id, error, length) {
			var parts = error.split(":");
			if (parts[1] == "TOOLARGE") error = format(attr("FileTooLargeMsg"), [current.file.name, parts[2], maxSizeKB + " KB"]);
			else if (parts[1] == "INVALIDEXT" || parts[1] == "INVALIDREGEXP")
				error = format(attr("FileTypeNotSupportMsg") || "{0}: this file type is not supported.", [current.file.name, attr("Extensions")]);
			show(error, message);
		};
		this.UploadNoFile = function (id) {
			show("No file was uploaded.", message);
		};
	}

	window.GartaTra_AjaxUploader_Initialize = function (id) {
		var img = document.getElementById(id);
		if (img && !img.GartaTraUploader) img.GartaTraUploader = new Uploader(img);
	};
})();
