console.log("Bildpreisliste v2");
