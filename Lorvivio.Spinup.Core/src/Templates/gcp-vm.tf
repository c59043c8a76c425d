# GCP virtual machine: a Compute Engine instance from {image_id} in zone {region}-a, with a
# generated SSH key for the user spinup, a static external address, a firewall rule that opens SSH
# on {ssh_port} to {allowed_ssh_cidr} only, and cloud-init hardening as its user-data. GcpProvider
# fills the placeholders in braces.

terraform {
  required_providers {
    google = { source = "hashicorp/google" }
    tls    = { source = "hashicorp/tls" }
    local  = { source = "hashicorp/local" }
  }
}

provider "google" {
  project = "{project_id}"
  region  = "{region}"
}

resource "tls_private_key" "ssh" {
  algorithm = "RSA"
  rsa_bits  = 4096
}

resource "local_sensitive_file" "ssh_key" {
  content         = tls_private_key.ssh.private_key_pem
  filename        = "${path.module}/{resource_name}-key.pem"
  file_permission = "0400"
}

resource "google_compute_address" "main" {
  name   = "{resource_name}-ip"
  region = "{region}"
}

resource "google_compute_firewall" "ssh" {
  name          = "{resource_name}-ssh"
  network       = "default"
  source_ranges = ["{allowed_ssh_cidr}"]
  target_tags   = ["{resource_name}"]

  allow {
    protocol = "tcp"
    ports    = ["{ssh_port}"]
  }
}

resource "google_compute_instance" "main" {
  name         = "{resource_name}"
  machine_type = "{instance_type}"
  zone         = "{region}-a"
  tags         = ["{resource_name}"]

  boot_disk {
    initialize_params {
      image = "{image_id}"
    }
  }

  network_interface {
    network = "default"

    access_config {
      nat_ip = google_compute_address.main.address
    }
  }

  metadata = {
    ssh-keys  = "spinup:${tls_private_key.ssh.public_key_openssh}"
    user-data = <<EOT
{cloud_init_config}
EOT
  }

  labels = {
    security_hardened = "{security_hardened}"
  }
}

output "resource_id" {
  value = google_compute_instance.main.id
}

output "public_ip" {
  value = google_compute_address.main.address
}

output "admin_username" {
  value = "spinup"
}

output "ssh_key_file" {
  value = abspath(local_sensitive_file.ssh_key.filename)
}

output "ssh_connection" {
  value = "ssh -i ${abspath(local_sensitive_file.ssh_key.filename)} -p {ssh_port} spinup@${google_compute_address.main.address}"
}

output "security_hardening" {
  value = "{security_summary}"
}
